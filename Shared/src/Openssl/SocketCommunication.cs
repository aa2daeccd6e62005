/*
 * Implements ICommunication over a plain TCP socket, either wrapping an already connected socket
 * or creating an IPv4 socket that connects to a URL within a timeout. Send and Read throw
 * IOException when the socket is missing or disconnected. A short write, a socket error or a
 * zero-byte read disposes the socket before throwing, so the instance stays unusable afterward.
 * Dispose sets the socket to null, which later calls check for.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Shared.Base.Stream.Interfaces;
using Log = Shared.Debug.Log;

namespace Shared.Openssl
{
    public class SocketCommunication : ICommunication
    {
        private readonly string _debugName;
        private readonly Uri _url;
        private readonly int _timeout;

        private Socket _socket;

        /// <summary>
        /// Wraps an existing socket, for example one accepted by TcpSocketListener; this
        /// constructor stores no URL and no timeout.
        /// </summary>
        public SocketCommunication(Socket socket, string debugName)
        {
            _socket = socket;
            _debugName = debugName;
        }

        /// <summary>
        /// Takes the timeout in seconds and stores milliseconds. For example, 5 becomes 5000; null
        /// becomes 10000, because the lifted multiplication yields null and ?? supplies the
        /// default.
        /// </summary>
        public SocketCommunication(Socket socket, int? timeout, string debugName) : this(socket, debugName)
        {
            // Convert to milliseconds
            _timeout = timeout * 1000 ?? 10000;
        }

        /// <summary>
        /// Creates an IPv4 TCP socket with the converted timeout as its SendTimeout; Connect must
        /// succeed before Send or Read will work.
        /// </summary>
        public SocketCommunication(Uri url, int? timeout, string debugName)
        {
            _url = url;

            // Convert to milliseconds
            _timeout = timeout * 1000 ?? 10000;
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                {SendTimeout = _timeout};

            _debugName = debugName;
        }

        /// <summary>
        /// An explicit ipAddress replaces only the URL's host; the port still comes from the URL.
        /// </summary>
        public void Connect(string ipAddress = null)
        {
            Connect(new DnsEndPoint(ipAddress ?? _url.Host, _url.Port));
        }

        public void Connect(EndPoint endPoint)
        {
            if (_socket == null)
            {
                throw new IOException("No socket?");
            }

            if (_socket.Connected)
            {
                throw new InvalidOperationException("There is already existing handle.");
            }

            IAsyncResult asyncResult;
            // A DnsEndPoint is passed to BeginConnect as host and port, so the socket resolves the
            // name itself.
            if (endPoint is DnsEndPoint dnsEndpoint)
            {
                asyncResult = _socket.BeginConnect(dnsEndpoint.Host, dnsEndpoint.Port, null, null);
            }
            else
            {
                asyncResult = _socket.BeginConnect(endPoint, null, null);
            }

            // Waits up to _timeout milliseconds. EndConnect runs only if the connect finished; on
            // a timeout it is skipped and the IOException below is thrown instead.
            var connectCompleted = asyncResult.AsyncWaitHandle.WaitOne(_timeout);

            try
            {
                if (connectCompleted)
                {
                    _socket.EndConnect(asyncResult);
                }
            }
            catch (SocketException e)
            {
                Log.Debug("Connect [" + _debugName + "] Exception: " + e.Message);
                throw new IOException("Connection failed.", e);
            }

            if (!connectCompleted)
            {
                Log.Debug("Connect [" + _debugName + "]: Connection failed.");
                throw new IOException("Connection failed.");
            }
        }

        public void Dispose()
        {
            if (_socket != null)
            {
                try
                {
                    // Shutdown can throw, for example when the peer has already closed; the error
                    // is ignored so that Close still runs.
                    _socket.Shutdown(SocketShutdown.Both);
                }
                catch
                {
                }

                _socket.Close();

                _socket = null;
            }
        }

        public void Send(byte[] data)
        {
            if (_socket == null || !_socket.Connected)
            {
                throw new IOException("Socket is not connected.");
            }

            try
            {
                var octetsWritten = _socket.Send(data);
                // A short write counts as a lost connection: the socket is disposed first, so
                // later calls fail at the not-connected check.
                if (octetsWritten != data.Length)
                {
                    Dispose();
                    Log.Debug(
                        $"Send [{ _debugName }]: error octetswritten '{ octetsWritten }' not equal to data.Length '{ data.Length }'");
                    throw new IOException("Connection lost.");
                }
            }
            catch (SocketException e)
            {
                Dispose();
                Log.Debug("Send [" + _debugName + "]: Connection died. " + e.Message);
                throw new IOException("Connection lost.");
            }
        }

        public byte[] Read(int extraTimeout = 0)
        {
            if (_socket == null || !_socket.Connected)
            {
                Log.Debug("Read [" + _debugName + "]: Tried to read on a closed socket.");
                throw new IOException("Socket is not connected.");
            }

            // Each Read returns at most 16384 bytes from one Receive, so a caller such as
            // HttpConnection.ReadResponse keeps reading until a full message has arrived.
            var receivedBuffer = new byte[16384];

            try
            {
                var octetsRead = _socket.Receive(receivedBuffer);
                // Zero bytes means the peer closed the connection. That case and socket errors
                // both fall through to the dispose-and-throw below.
                if (octetsRead > 0)
                {
                    var copy = new byte[octetsRead];
                    Array.Copy(receivedBuffer, copy, octetsRead);
                    return copy;
                }

                Log.Debug(
                    $"Read [{_debugName}]: Connection failed: octetsRead '{octetsRead}'. closing...");
            }
            catch (SocketException e)
            {
                Log.Debug("Read [" + _debugName + "]: Connection died. " + e.Message);
            }

            Dispose();
            throw new IOException("Connection lost.");
        }
    }
}
