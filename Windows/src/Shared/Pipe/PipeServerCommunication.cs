/*
 * Wraps a connected NamedPipeServerStream as an IPipeStream and turns the stream's
 * InvalidOperationException, as well as a zero-byte read, into an IOException, so callers handle
 * one failure type. Dispose only disconnects the client and leaves the server stream open, which
 * lets the owning server wait for the next client on the same stream.
 */
using System;
using System.IO;
using System.IO.Pipes;
using Shared.Debug;
using Windows.Shared.Pipe.Interfaces;

namespace Windows.Shared.Pipe
{
    /// <summary>
    /// Stream for server depending on clients security contexts
    /// </summary>
    internal class PipeServerCommunication : IPipeStream
    {
        private readonly NamedPipeServerStream _serverStream;

        public PipeServerCommunication(NamedPipeServerStream serverStream)
        {
            _serverStream = serverStream;
        }

        public void Dispose()
        {
            try
            {
                if (_serverStream.IsConnected)
                {
                    _serverStream.Disconnect();
                }
            }
            catch (InvalidOperationException e)
            {
                Log.Warn($"Disconnecting failed '{e.Message}'");
            }
        }

        public void Write(byte[] data, int offset, int length)
        {
            try
            {
                _serverStream.Write(data, offset, length);
            }
            catch (InvalidOperationException)
            {
                throw new IOException("Connection failed.");
            }
        }

        public int Read(byte[] buffer, int offset, int length)
        {
            try
            {
                var readBytes = _serverStream.Read(buffer, offset, length);
                // A zero-byte read means the client has closed its end, so it is reported as a
                // failure instead of being returned as an empty result.
                if (readBytes == 0)
                {
                    throw new IOException("Connection failed.");
                }

                return readBytes;
            }
            catch (InvalidOperationException)
            {
                throw new IOException("Connection failed.");
            }
        }

        public void Impersonate(ImpersonateScope scope)
        {
            Log.Debug("Running impersonation on client stream");
            // The scope runs while the thread impersonates the connected client.
            _serverStream.RunAsClient(new PipeStreamImpersonationWorker(scope.Invoke));
        }
    }
}
