/*
 * Adapts an IPipeStream to the byte-oriented ICommunication contract. Send and Read pass data
 * straight to the stream and turn disposal or I/O failures into an IOException saying the
 * connection was lost. A byte taken off the pipe before this object existed can be handed in, and
 * the first Read returns that byte alone before any real read. When Read fails, the object
 * disposes itself, which disposes the stream and raises OnDisconnected, so subscribers learn of a
 * lost connection without polling.
 */
using System;
using System.IO;
using System.Security.Principal;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service;
using Shared.Service.Interfaces;
using Shared.Utility.Thread;
using Windows.Shared.Pipe.Interfaces;
using Windows.Shared.Utils;

namespace Windows.Shared.Pipe
{
    public class PipeCommunication : ICommunication
    {
        public delegate void DisconnectedDelegate();

        public event DisconnectedDelegate OnDisconnected;

        private readonly IPipeStream _pipeStream;
        private readonly string _debugName;
        /// <summary>
        /// Set only by the constructor and cleared on the first Read, so at most one Read returns
        /// it.
        /// </summary>
        private byte? _firstReadByte;

        public PipeCommunication(IPipeStream pipeStream, string debugName = "pipeCommunication", byte? firstReadByte = null)
        {
            _pipeStream = pipeStream;
            _debugName = debugName;
            _firstReadByte = firstReadByte;
        }

        #region ICommunication

        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            IsDisposed = true;
            _pipeStream.Dispose();

            OnDisconnected?.Invoke();
        }

        public void Send(byte[] data)
        {
            try
            {
                _pipeStream.Write(data, 0, data.Length);
            }
            catch (Exception e) when (e is ObjectDisposedException || e is IOException)
            {
                // Failures after Dispose are expected, so only the others are logged; either way
                // the caller gets the IOException.
                if (!IsDisposed)
                {
                    Log.Error(_debugName.CreateCallerLog($"Connection failed with reason {e.Message}"));
                }

                throw new IOException("Connection lost.");
            }
        }

        public byte[] Read(int extraTimeout = 0)
        {
            if (_firstReadByte != null)
            {
                var firstByte = _firstReadByte.Value;
                _firstReadByte = null;
                // Return first byte
                return new[] {firstByte};
            }

            // Reads at most 16 KiB per call, so a longer message arrives over several Reads.
            var buffer = new byte[1024 * 16];

            try
            {
                var bytesRead = _pipeStream.Read(buffer, 0, buffer.Length);
                Log.Trace(_debugName.CreateCallerLog("Has read some bytes."));
                if (bytesRead > 0)
                {
                    var result = new byte[bytesRead];
                    Array.Copy(buffer, result, bytesRead);
                    return result;
                }
            }
            catch (Exception e) when (e is ObjectDisposedException || e is IOException)
            {
                // Do Nothing
            }

            // Reached after a zero-byte read or a caught stream error; the connection counts as
            // closed, so the object disposes itself before reporting the loss.
            Log.Debug(_debugName.CreateCallerLog("Connection failed."));
            Dispose();
            throw new IOException("Connection lost.");
        }

        public void Connect(string ipAddress = null)
        {
            // Not supported
        }
        #endregion

        public void Impersonate(ImpersonateScope scope)
        {
            try
            {
                _pipeStream.Impersonate(scope);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                Log.Error(_debugName.CreateCallerLog($"Unable to impersonate on pipe with reason '{e.Message}'."));
                throw new InvalidOperationException(e.Message);
            }
        }
    }
}
