using System;
using System.IO.Pipes;
using Windows.Shared.Pipe.Interfaces;

namespace Windows.Shared.Pipe
{
    /// <summary>
    /// Stream for the client side of a pipe
    /// </summary>
    internal class PipeClientCommunication : IPipeStream
    {
        private readonly NamedPipeClientStream _clientStream;

        public PipeClientCommunication(NamedPipeClientStream clientStream)
        {
            _clientStream = clientStream;
        }

        public void Dispose()
        {
            _clientStream.Dispose();
        }

        public void Write(byte[] data, int offset, int length)
        {
            _clientStream.Write(data, offset, length);
            _clientStream.Flush();
        }

        public int Read(byte[] buffer, int offset, int length)
        {
            return _clientStream.Read(buffer, offset, length);
        }

        public void Impersonate(ImpersonateScope scope)
        {
            throw new InvalidOperationException("Only the server side of a pipe can impersonate its client.");
        }
    }
}
