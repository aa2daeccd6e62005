using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Base.Stream
{
    /// <summary>
    /// Newline-delimited text messages over an octet communication; the JSON-RPC message handler reads and writes
    /// them through <see cref="AsStream"/>.
    /// </summary>
    public class TextLineStreamToMessageCommunication
    {
        private readonly ICommunication _octetCommunication;

        public TextLineStreamToMessageCommunication(ICommunication octetCommunication)
        {
            _octetCommunication = octetCommunication;
        }

        public System.IO.Stream AsStream(string debugName)
        {
            return new CommunicationStream(_octetCommunication, debugName);
        }

        private class CommunicationStream : System.IO.Stream
        {
            private readonly ICommunication _communication;
            private readonly string _debugName;
            private byte[] _pending = new byte[0];
            private int _pendingOffset;
            private bool _disposed;

            public CommunicationStream(ICommunication communication, string debugName)
            {
                _communication = communication;
                _debugName = debugName;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();

            public override long Position
            {
                get => throw new NotSupportedException();
                set => throw new NotSupportedException();
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                while (_pendingOffset >= _pending.Length)
                {
                    try
                    {
                        _pending = _communication.Read();
                        _pendingOffset = 0;
                    }
                    catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                    {
                        Log.Debug(_debugName.CreateCallerLog($"Connection closed: '{e.Message}'"));
                        return 0;
                    }
                }

                var length = Math.Min(count, _pending.Length - _pendingOffset);
                Array.Copy(_pending, _pendingOffset, buffer, offset, length);
                _pendingOffset += length;
                return length;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                var data = new byte[count];
                Array.Copy(buffer, offset, data, 0, count);
                _communication.Send(data);
            }

            // Reads block until data arrives, so they must not share the base class' async lock with writes.
            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                return Task.Factory.StartNew(() => Read(buffer, offset, count), cancellationToken,
                    TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }

            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                Write(buffer, offset, count);
                return Task.CompletedTask;
            }

            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

            public override void SetLength(long value) => throw new NotSupportedException();

            // A second Dispose waits until the first has closed the connection
            protected override void Dispose(bool disposing)
            {
                lock (_communication)
                {
                    if (disposing && !_disposed)
                    {
                        _disposed = true;
                        Log.Debug(_debugName.CreateCallerLog("Closing connection."));
                        _communication.Dispose();
                    }
                }

                base.Dispose(disposing);
            }
        }
    }
}
