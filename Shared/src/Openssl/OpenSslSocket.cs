using System;
using System.Net;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Openssl.Exceptions;
using Shared.Utility.Url;
using Log = Shared.Debug.Log;

namespace Shared.Openssl
{
    /// <summary>
    ///     An OpenSSL socket used to connect to the CZ server.
    /// </summary>
    public class OpenSslSocket : ICommunication
    {
        private readonly Uri _url;
        private readonly string _validationCertificate;

        private readonly SpaConfig _spa;
        private readonly int _timeout;

        /// <summary>
        /// Native connection handle; IntPtr.Zero means not connected. Send and Read check it, and
        /// Dispose resets it.
        /// </summary>
        private IntPtr _czHandle;

        private readonly string _debugName;

        /// <summary>
        /// Dispose runs on Send or Read failure as well as from callers; the lock limits
        /// shim_disconnect to one call per handle.
        /// </summary>
        private readonly object _disposeLock = new object();


        /// <summary>
        ///     Creates a socket that can connect and communicate with the CZ server.
        /// </summary>
        /// <param name="url">The URL to the CZ server.</param>
        /// <param name="validationCertificate">The path to the certificate that should be used to validate the connection.</param>
        /// <param name="spa">The SPA information, if any.</param>
        /// <param name="timeout">The (optional) timeout (in seconds). If not set, the value of '10' seconds will be used.</param>
        /// <param name="debugName">The (optional) string shown in front of Debug and OpenSSl debug prints.</param>
        public OpenSslSocket(Uri url, string validationCertificate, SpaConfig spa, int? timeout = default(int?),
            string debugName = "")
        {
            _debugName = debugName;
            _url = url;
            _validationCertificate = validationCertificate;
            _spa = spa;
            // Timeout is in seconds; null gives 10.
            _timeout = timeout ?? 10;
        }

        /// <summary>
        ///     Connects this socket to the CZ server, using the information provided in the constructor.
        /// </summary>
        /// <param name="ipAddress">Sets the specific destination IP address that should be used, instead of using DNS lookup.</param>
        public void Connect(string ipAddress = null)
        {
            // Avoid re-connecting: that would hide the underlying problem.
            if (_czHandle != IntPtr.Zero)
            {
                Log.Debug(DebugInformation() + " : Connect: Connecting on a already used czHandle");
                throw new InvalidOperationException("There is already existing handle.");
            }

            // Stays empty unless a registered name has to be passed beside a separate IP address.
            var hostname = "";
            // Starts as the URL host and is replaced below when the lookup or the caller supplies
            // a different address.
            var overridingIpV4OrV6Address = _url.Host;
            // An explicit ipAddress skips the lookup entirely.
            var remoteHost = ipAddress ?? UrlLookup.Lookup(_url)?.Host;
            if (remoteHost == null)
            {
                throw new DnsNotResolvedException("Failed to resolve hostname.");
            }

            // Bare IPv6 addresses get brackets so they compare equal to Uri.Host, which brackets
            // IPv6 literals, e.g. "::1" becomes "[::1]".
            if (remoteHost.Contains(":"))
            {
                remoteHost = "[" + remoteHost + "]";
            }

            // If the remote host does not match the hostname from the provided URL,
            // it's because the host was resolved or overridden to an IP address. In that case we
            // take the additional steps of splitting this into registered name
            // and destination IP address.
            if (remoteHost != _url.Host)
            {
                // A name is only passed when the URL holds a DNS name; an IP literal in the URL
                // leaves hostname empty.
                if (!_url.Host.Contains(":") && !IPAddress.TryParse(_url.Host, out var _))
                {
                    hostname = _url.Host;
                }

                overridingIpV4OrV6Address = remoteHost;
            }

            // The address given to shim_connect is unbracketed, e.g. "[::1]" becomes "::1".
            overridingIpV4OrV6Address = overridingIpV4OrV6Address.Replace("[", "").Replace("]", "");

            Log.Info("Trying to connect '" + hostname + "/" + overridingIpV4OrV6Address + "' with SPA key name '" +
                     _spa?.Name + "'.");

            // Without a SpaConfig the grammar is "none", and the SPA name and key passed below are
            // null.
            var grammar = _spa == null ? "none" : "udp-tcp";

            _czHandle = OpenSslWrapper.shim_connect(_url.Host, hostname, overridingIpV4OrV6Address, _url.Port,
                _timeout, false, false, null, _validationCertificate, grammar, _spa?.Name, _spa?.Key,
                null, out var error);

            // A zero handle means the connect failed; the error code then selects the exception
            // type.
            HandleException(_czHandle, error);
        }

        private void HandleException(IntPtr handle, OpenSslError error)
        {
            if (handle == IntPtr.Zero)
            {
                Log.Debug(DebugInformation() + " : Connect: Connection failed");
                throw error.error_code.ToException();
            }

            Log.Debug(DebugInformation() + " : Connect: Connected " + _debugName);
        }

        /// <summary>
        ///     Sends a buffer to the CZ server.
        /// </summary>
        /// <param name="data">The buffer to send.</param>
        /// <exception cref="OpenSslConnectException">Any connect exception.</exception>
        public void Send(byte[] data)
        {
            if (_czHandle == IntPtr.Zero)
            {
                Log.Debug(DebugInformation() + " : Send: Tried to send on a closed socket");
                throw new OpenSslConnectException("Socket is not connected.");
            }

            if (Log.IsDumpEnabled)
            {
                var textBlock = BufferAsString(data);
                Log.Dump(DebugInformation() + " : Send: octetCount " + data.Length + ", data: '" + textBlock + "'");
            }

            int octetsWritten = OpenSslWrapper.shim_write(_czHandle, data, data.Length, _timeout);
            if (octetsWritten != data.Length)
            {
                // The error is read before Dispose because Dispose zeroes the handle it is read
                // from; a short write is treated as a lost connection.
                OpenSslWrapper.shim_get_last_error(_czHandle, out var error);
                Dispose();
                Log.Debug(
                    DebugInformation() + " : Send: error octetswritten '" + octetsWritten
                    + "' not equal to data.Length '" + data.Length + "': " + error.error_code + " - "
                    + error.error_text);
                throw new OpenSslConnectException($"Connection lost: {error.error_code} - {error.error_text}");
            }
        }


        /// <summary>
        /// Newlines and carriage returns are allowed, but any other control character, including
        /// tab, makes the buffer print as Base64.
        /// </summary>
        private static bool IsPrintableString(string str)
        {
            foreach (var c in str)
            {
                if (char.IsControl(c) && c != '\n' && c != '\r')
                {
                    return false;
                }
            }

            return true;
        }

        private static string BufferAsString(byte[] receivedBuffer)
        {
            // Invalid UTF-8 decodes to U+FFFD, which is not a control character, so such buffers
            // still print as text.
            var s = System.Text.Encoding.UTF8.GetString(receivedBuffer, 0, receivedBuffer.Length);
            return IsPrintableString(s) ? s : Convert.ToBase64String(receivedBuffer);
        }

        /// <summary>
        ///     Blocking wait for incoming data from the server.
        /// </summary>
        /// <param name="extraTimeout">The extra timeout to be applied during context specific operations.</param>
        /// <returns>The actual payload received.</returns>
        /// <exception cref="OpenSslConnectException">Any connect exception.</exception>
        public byte[] Read(int extraTimeout = 0)
        {
            if (_czHandle == IntPtr.Zero)
            {
                Log.Debug(DebugInformation() + " : Read: Tried to read on a closed socket.");
                throw new OpenSslConnectException("Socket is not connected.");
            }

            // One read returns at most 16384 bytes; HttpConnection keeps reading until a full
            // response arrives.
            var receivedBuffer = new byte[16384];

            // extraTimeout adds to the base timeout, e.g. 10 plus 20 waits up to 30 seconds.
            int octetsRead = OpenSslWrapper.shim_read(_czHandle, receivedBuffer, receivedBuffer.Length,
                _timeout + extraTimeout);

            if (octetsRead > 0)
            {
                // Only the bytes actually read are returned, never the unused tail of the buffer.
                var copy = new byte[octetsRead];
                Array.Copy(receivedBuffer, copy, octetsRead);

                if (Log.IsDumpEnabled)
                {
                    var textBlock = BufferAsString(copy);
                    Log.Dump(DebugInformation() + " : Read: octetCount " + octetsRead + ", data: '" + textBlock + "'");
                }

                return copy;
            }

            // Zero or negative counts are treated as a lost connection. The error is fetched
            // before Dispose zeroes the handle; afterwards Send and Read throw until Connect runs
            // again.
            OpenSslWrapper.shim_get_last_error(_czHandle, out var error);
            Dispose();

            Log.Debug(DebugInformation() + " : Read: Connection failed: '" + error.error_code + " - "
                      + error.error_text + "'. Closing...");

            throw new OpenSslConnectException($"Connection lost: {error.error_code} - {error.error_text}");
        }

        private string DebugInformation()
        {
            int tid = System.Threading.Thread.CurrentThread.ManagedThreadId;
            // The managed thread id tells apart log lines from concurrent callers.
            return $"{_debugName} {PrintAddress()} H{_czHandle} [[{tid}]]";
        }

        /// <summary>
        ///     Disconnects the connection to the CZ server.
        /// </summary>
        public void Dispose()
        {
            lock (_disposeLock)
            {
                // Repeat calls do nothing once the handle is zero.
                if (_czHandle != IntPtr.Zero)
                {
                    Log.Debug(DebugInformation() + " : Dispose " + _debugName);
                    OpenSslWrapper.shim_disconnect(_czHandle);
                    _czHandle = IntPtr.Zero;
                }
            }
        }

        private string PrintAddress()
        {
            var address = "";
            if (_url != null)
            {
                address += " (" + _url.Host + ":" + _url.Port + ")";
            }

            return address;
        }
    }

    internal static class SslErrorCodeExtension
    {
        /// <summary>
        /// Both certificate codes map to the same localized exception; unlisted codes become a
        /// generic connection failure.
        /// </summary>
        public static Exception ToException(this SslErrorCode errorCode)
        {
            switch (errorCode)
            {
                case SslErrorCode.ERR_CONNECT_CERT_ERR:
                case SslErrorCode.ERR_CONNECT_CERT_INVALID:
                    return new CertificateInvalidException(I18NHelper.Localize("Exception.InvalidCert"));
                case SslErrorCode.ERR_CONNECT_NAME_ERROR:
                    // A hostname mismatch gets its own type but is still catchable as
                    // CertificateInvalidException.
                    return new CertificateHostnameNotMatchedException();
                default:
                    return new OpenSslConnectException(I18NHelper.Localize("Exception.ConnectionFail"));
            }
        }
    }
}
