using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Shared.Debug;

namespace Shared.Openssl
{
    /// <summary>
    ///     The product's TLS/SPA shim: TLS 1.2 over TCP checked against the CA and host name, the SPA packet before it
    ///     and zlib packing of tunnel control messages. Handles key a connection table; timeouts are seconds, 0 = none.
    /// </summary>
    public static class OpenSslWrapper
    {
        private static readonly ConcurrentDictionary<IntPtr, Connection> Connections = new ConcurrentDictionary<IntPtr, Connection>();
        private static long _lastHandle;

        private class Connection
        {
            public TcpClient Client;
            public SslStream Stream;
            public OpenSslError Error;
            public readonly object WriteLock = new object();

            // Records the error and closes the connection
            public int Fail(SslErrorCode code, string text)
            {
                Reject(code, text);
                Stream?.Dispose();
                Client?.Close();
                return -1;
            }

            public bool Reject(SslErrorCode code, string text)
            {
                Error = new OpenSslError(code, text);
                return false;
            }

            public Exception Failure(SslErrorCode code, string text)
            {
                Reject(code, text);
                return new IOException(text);
            }
        }

        public static IntPtr shim_connect(string host, string hostname, string ipAddress, int port, int timeout,
            bool tunnel, bool dtls, string p12, string caCertificate, string grammar, string spaName, string spaKey,
            string appVersion, out OpenSslError error)
        {
            var connection = new Connection();
            try
            {
                Log.Debug($"Shim connecting '{host}' at {hostname}/{ipAddress}:{port}, SPA '{grammar}'.");
                if (dtls)
                {
                    throw connection.Failure(SslErrorCode.ERR_CONNECT_FAILED, "DTLS is not available, use a TLS gateway");
                }

                var deadline = timeout > 0 ? DateTime.UtcNow.AddSeconds(timeout) : DateTime.MaxValue;
                var caCertificates = LoadCaCertificates(connection, caCertificate);
                var clientCertificates = new X509CertificateCollection();
                if (!string.IsNullOrEmpty(p12))
                {
                    clientCertificates.Add(LoadClientCertificate(connection, p12));
                }

                var address = IPAddress.TryParse(ipAddress, out var ip) ? ip : Dns.GetHostAddresses(ipAddress).First();
                var spa = string.IsNullOrEmpty(spaName) || string.IsNullOrEmpty(spaKey) || grammar == null || grammar == "none"
                    ? null
                    : SpaPacket(spaName, spaKey, appVersion);
                if (spa != null && grammar == "udp-tcp")
                {
                    using (var udp = new UdpClient(address.AddressFamily))
                    {
                        udp.Send(spa, spa.Length, new IPEndPoint(address, port));
                    }

                    Thread.Sleep(100); // let the gateway open up before the TCP connection
                    spa = null;
                }

                connection.Client = new TcpClient(address.AddressFamily) { NoDelay = tunnel }; // tunnel packets go out at once
                Await(connection, connection.Client.ConnectAsync(address, port), deadline, "Connect");
                var network = connection.Client.GetStream();
                if (spa != null)
                {
                    network.Write(spa, 0, spa.Length);
                }

                var targetHost = !string.IsNullOrEmpty(hostname) ? hostname : ipAddress;
                var nameToCheck = IPAddress.TryParse(targetHost, out _) ? null : targetHost;
                connection.Stream = new SslStream(network, false,
                    (sender, certificate, chain, errors) => Validate(connection, caCertificates, nameToCheck, certificate));
                Await(connection, connection.Stream.AuthenticateAsClientAsync(targetHost, clientCertificates, SslProtocols.Tls12, false),
                    deadline, "TLS handshake");

                error = new OpenSslError(SslErrorCode.NO_ERROR, "");
                var handle = new IntPtr(Interlocked.Increment(ref _lastHandle));
                Connections[handle] = connection;
                return handle;
            }
            catch (Exception e)
            {
                error = connection.Error.error_code != SslErrorCode.NO_ERROR
                    ? connection.Error
                    : new OpenSslError(SslErrorCode.ERR_CONNECT_FAILED, e.GetBaseException().Message);
            }

            connection.Fail(error.error_code, error.error_text);
            return IntPtr.Zero;
        }

        public static int shim_write(IntPtr czHandle, byte[] data, int length, int timeout)
        {
            if (!Connections.TryGetValue(czHandle, out var connection))
            {
                return -1;
            }

            try
            {
                lock (connection.WriteLock)
                {
                    return connection.Stream.WriteAsync(data, 0, length).Wait(Milliseconds(timeout))
                        ? length
                        : connection.Fail(SslErrorCode.ERR_CONNECT_TIMEOUT, "Write timed out");
                }
            }
            catch (Exception e)
            {
                return connection.Fail(SslErrorCode.ERR_CONNECTION_LOST, (e.InnerException ?? e).Message);
            }
        }

        public static int shim_read(IntPtr czHandle, byte[] receivedBuffer, int length, int timeout)
        {
            if (!Connections.TryGetValue(czHandle, out var connection))
            {
                return -1;
            }

            try
            {
                var read = connection.Stream.ReadAsync(receivedBuffer, 0, length);
                if (!read.Wait(Milliseconds(timeout)))
                {
                    return connection.Fail(SslErrorCode.ERR_CONNECT_TIMEOUT, "Read timed out");
                }

                if (read.Result > 0)
                {
                    return read.Result;
                }

                connection.Fail(SslErrorCode.ERR_CONNECTION_LOST, "Connection closed by the server");
                return 0;
            }
            catch (Exception e)
            {
                return connection.Fail(SslErrorCode.ERR_CONNECTION_LOST, (e.InnerException ?? e).Message);
            }
        }

        public static void shim_get_last_error(IntPtr handle, out OpenSslError error)
        {
            error = Connections.TryGetValue(handle, out var connection)
                ? connection.Error
                : new OpenSslError(SslErrorCode.ERR_CONNECTION_LOST, "Not connected");
        }

        public static void shim_disconnect(IntPtr czHandle)
        {
            if (Connections.TryRemove(czHandle, out var connection))
            {
                connection.Fail(SslErrorCode.ERR_CONNECTION_LOST, "Disconnected");
            }
        }

        public static int shim_get_protocol_version(IntPtr tunnelCtx)
        {
            // The TLS version as on the wire; shim_connect allows TLS 1.2 (0x0303) only
            return Connections.TryGetValue(tunnelCtx, out var connection) && connection.Stream.SslProtocol == SslProtocols.Tls12 ? 0x0303 : 0;
        }

        public static void shim_log_device(string message)
        {
            Log.Info("VPN device: " + message);
        }

        // Its callers pack with zlib (RFC 1950) only: header, deflate data, Adler-32 of the source
        public static int shim_pack(byte compression, byte[] source, int sourceLength, byte[] destination,
            int destinationOffset, int destinationLength)
        {
            var packed = new MemoryStream();
            packed.Write(new byte[] { 0x78, 0x9C }, 0, 2);
            using (var deflate = new DeflateStream(packed, CompressionLevel.Optimal, true))
            {
                deflate.Write(source, 0, sourceLength);
            }

            uint a = 1, b = 0;
            for (var i = 0; i < sourceLength; i++)
            {
                a = (a + source[i]) % 65521;
                b = (b + a) % 65521;
            }

            var adler = BitConverter.GetBytes((b << 16) | a);
            Array.Reverse(adler);
            packed.Write(adler, 0, 4);
            if (packed.Length > destinationLength)
            {
                return -1;
            }

            packed.Position = 0;
            return packed.Read(destination, destinationOffset, (int)packed.Length);
        }

        // Its callers unpack zlib only: the deflate data follows the two octets of the header
        public static int shim_unpack(byte compression, byte[] source_data, int source_data_offset,
            int source_data_length, byte[] decompressed_data, int length)
        {
            try
            {
                using (var deflate = new DeflateStream(new MemoryStream(source_data, source_data_offset + 2, source_data_length - 2),
                           CompressionMode.Decompress))
                {
                    int total = 0, read;
                    while (total < length && (read = deflate.Read(decompressed_data, total, length - total)) > 0)
                    {
                        total += read;
                    }

                    return total == length && deflate.ReadByte() != -1 ? -1 : total;
                }
            }
            catch (Exception e) when (e is InvalidDataException || e is ArgumentException)
            {
                Log.Debug("Unpack failed: " + e.Message);
                return -1;
            }
        }

        private static int Milliseconds(int timeout)
        {
            return timeout > 0 ? timeout * 1000 : Timeout.Infinite;
        }

        private static void Await(Connection connection, Task task, DateTime deadline, string step)
        {
            var left = deadline == DateTime.MaxValue ? Timeout.Infinite : (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds);
            if (!task.Wait(left))
            {
                throw connection.Failure(SslErrorCode.ERR_CONNECT_TIMEOUT, step + " timed out");
            }
        }

        // The CA certificates in PEM text; none: any server certificate is accepted (its caller checks it)
        private static X509Certificate2Collection LoadCaCertificates(Connection connection, string caCertificate)
        {
            var certificates = new X509Certificate2Collection();
            try
            {
                foreach (Match match in Regex.Matches(caCertificate ?? "", "-----BEGIN CERTIFICATE-----(.*?)-----END CERTIFICATE-----", RegexOptions.Singleline))
                {
                    certificates.Add(new X509Certificate2(Convert.FromBase64String(match.Groups[1].Value)));
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                throw connection.Failure(SslErrorCode.ERR_CONNECT_CA_CERT_ERROR, "Could not read the CA certificate: " + e.Message);
            }

            return certificates.Count > 0 || string.IsNullOrEmpty(caCertificate)
                ? certificates
                : throw connection.Failure(SslErrorCode.ERR_CONNECT_CA_CERT_ERROR, "No certificate in the CA certificate");
        }

        // The PKCS#12 content in base64, without password
        private static X509Certificate2 LoadClientCertificate(Connection connection, string p12)
        {
            X509Certificate2 certificate;
            try
            {
                certificate = new X509Certificate2(Convert.FromBase64String(p12), "");
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                throw connection.Failure(SslErrorCode.ERR_CONNECT_CLIENT_CERT_ERROR, "Could not read the client certificate: " + e.Message);
            }

            return certificate.HasPrivateKey
                ? certificate
                : throw connection.Failure(SslErrorCode.ERR_CONNECT_CLIENT_CERT_ERROR, "The client certificate has no private key");
        }

        private static bool Validate(Connection connection, X509Certificate2Collection caCertificates, string nameToCheck,
            X509Certificate certificate)
        {
            if (certificate == null)
            {
                return connection.Reject(SslErrorCode.ERR_CONNECT_CERT_ERR, "The server sent no certificate");
            }

            if (caCertificates.Count == 0)
            {
                return true;
            }

            var serverCertificate = new X509Certificate2(certificate);
            if (nameToCheck != null && !IsCertificateFor(serverCertificate, nameToCheck))
            {
                return connection.Reject(SslErrorCode.ERR_CONNECT_NAME_ERROR, $"The server certificate is not for '{nameToCheck}'");
            }

            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                chain.ChainPolicy.ExtraStore.AddRange(caCertificates);
                chain.Build(serverCertificate);

                var problems = chain.ChainStatus.Where(s => s.Status != X509ChainStatusFlags.UntrustedRoot)
                    .Aggregate(X509ChainStatusFlags.NoError, (all, s) => all | s.Status);
                if (problems.HasFlag(X509ChainStatusFlags.NotTimeValid))
                {
                    return connection.Reject(SslErrorCode.ERR_CONNECT_CERT_ERR, "The server certificate has expired or is not valid yet");
                }

                var root = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
                if (problems != X509ChainStatusFlags.NoError || caCertificates.Find(X509FindType.FindByThumbprint, root.Thumbprint, false).Count == 0)
                {
                    return connection.Reject(SslErrorCode.ERR_CONNECT_CERT_INVALID, $"The server certificate is not issued by the CA ({problems})");
                }
            }

            return true;
        }

        // The dNSNames of the subjectAltName extension (DER: SEQUENCE of [2] dNSName, ...), or the common name without
        // one; "*." matches one label.
        private static bool IsCertificateFor(X509Certificate2 certificate, string name)
        {
            var der = certificate.Extensions["2.5.29.17"]?.RawData;
            var names = new List<string>();
            if (der == null)
            {
                names.Add(certificate.GetNameInfo(X509NameType.SimpleName, false));
            }

            for (var i = der == null ? 0 : DerHeader(der, 0, out _); der != null && i < der.Length;)
            {
                var start = DerHeader(der, i, out var length);
                if (der[i] == 0x82)
                {
                    names.Add(Encoding.ASCII.GetString(der, start, length));
                }

                i = start + length;
            }

            var parent = name.IndexOf('.') > 0 ? name.Substring(name.IndexOf('.')) : null;
            return names.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)
                                  || n.StartsWith("*.") && string.Equals(n.Substring(1), parent, StringComparison.OrdinalIgnoreCase));
        }

        // Returns the offset of the content of the DER element at offset.
        private static int DerHeader(byte[] der, int offset, out int length)
        {
            length = der[offset + 1];
            if (length < 0x80)
            {
                return offset + 2;
            }

            var count = length & 0x7F;
            length = 0;
            for (var i = 0; i < count; i++)
            {
                length = (length << 8) | der[offset + 2 + i];
            }

            return offset + 2 + count;
        }

        // One UTF-8 line "SPA1 name unixtime nonce appversion hmac", hmac: hex HMAC-SHA256 with the key of the text before it
        private static byte[] SpaPacket(string name, string key, string appVersion)
        {
            var nonce = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(nonce);
            }

            var text = $"SPA1 {name} {DateTimeOffset.UtcNow.ToUnixTimeSeconds()} {Hex(nonce)} {(string.IsNullOrEmpty(appVersion) ? "-" : appVersion)}";
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                return Encoding.UTF8.GetBytes(text + " " + Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(text))) + "\n");
            }
        }

        private static string Hex(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
        }
    }
}
