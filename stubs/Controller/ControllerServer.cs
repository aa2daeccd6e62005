// Stand-in for the EvsaTix Controller (an outside server that commands other machines; not the product). It plays the
// HTTPS API that ControllerCoreApi calls: identity providers, authentication (credentials, certificate-signed data,
// on-boarding OTP) -> claims token, refresh and remedy answers, authorization -> entitlement tokens, VPN certificate,
// OTP seeds, device scripts. Its CA signs the tokens. With clientUpdateUrl and updateFile it also serves that file at the
// URL (plain HTTP on loopback: the client's FileDownloader trusts only the machine's CAs). Answers come from the request and the JSON configuration.
// Run: mono EvsaTixController.exe controller.json (until killed).
using System;
using System.Collections.Generic;
using System.IO;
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
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;

namespace EvsaTixController
{
    // HTTPS on 127.0.0.1, one HTTP/1.1 request per connection; errors are {"id", "message"} with the status
    public sealed class ControllerServer : IDisposable
    {
        private const string Providers = "api/v1/identity-providers";
        private static readonly string[] OpenPaths = { "api/v1/certificates/ca", "api/v1/authentication", "api/v1/authentication/otp-seed" };

        private readonly ControllerConfig _config;
        private readonly CertificateAuthority _ca;
        private readonly Dictionary<string, string> _scripts;
        private readonly string _folder;
        private TcpListener _listener, _updates;

        public ControllerServer(string configurationPath)
        {
            _config = JsonConvert.DeserializeObject<ControllerConfig>(File.ReadAllText(configurationPath));
            var folder = _folder = Path.GetDirectoryName(Path.GetFullPath(configurationPath));
            _scripts = _config.DeviceScripts.ToDictionary(script => script.Key, script => File.ReadAllText(Path.Combine(folder, script.Value)));
            _ca = new CertificateAuthority(Path.Combine(folder, _config.DataDirectory));
            foreach (var user in _config.Users.Where(user => user.Subject != null))
            {
                _ca.IssueClientCertificate(user.Username, user.Subject, user.P12Password, true);
            }
        }

        /// <summary>Lowercase hex SHA-256 of the CA certificate's DER (the profile link's "fingerprint").</summary>
        public string CaFingerprint => _ca.Fingerprint;

        private static void Main(string[] args)
        {
            using (var server = new ControllerServer(args.Length == 1 ? args[0] : throw new ArgumentException("Usage: EvsaTixController.exe CONFIG.json")))
            {
                server.Start();
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, _config.Port);
            _listener.Start();
            Console.WriteLine($"EvsaTix Controller stand-in, CA SHA-256 fingerprint {CaFingerprint}");
            foreach (var provider in _config.Providers)
            {
                Console.WriteLine($"Profile link: https://localhost:{_config.Port}/?provider={Uri.EscapeDataString(provider.Name)}&fingerprint={CaFingerprint}");
            }

            _listener.BeginAcceptTcpClient(Accept, null);
            if (_config.UpdateFile != null && Uri.TryCreate(_config.ClientUpdateUrl, UriKind.Absolute, out var url) && url.Scheme == "http")
            {
                _updates = new TcpListener(IPAddress.Loopback, url.Port);
                _updates.Start();
                _updates.BeginAcceptTcpClient(AcceptDownload, url);
            }
        }

        public void Dispose()
        {
            _listener?.Stop();
            _updates?.Stop();
        }

        // GET of clientUpdateUrl's path: updateFile's bytes; anything else 404
        private void AcceptDownload(IAsyncResult result)
        {
            try
            {
                var url = (Uri) result.AsyncState;
                using (var client = _updates.EndAcceptTcpClient(result))
                using (var stream = client.GetStream())
                {
                    _updates.BeginAcceptTcpClient(AcceptDownload, url);
                    var head = "";
                    while (!head.EndsWith("\r\n\r\n", StringComparison.Ordinal))
                    {
                        var octet = stream.ReadByte();
                        head += octet >= 0 ? (char) octet : throw new IOException("The request ended early.");
                    }

                    var request = head.Substring(0, head.IndexOf('\r'));
                    var file = Path.Combine(_folder, _config.UpdateFile);
                    var found = request.StartsWith("GET ") && request.Split(' ')[1].Split('?')[0] == url.AbsolutePath && File.Exists(file);
                    var content = found ? File.ReadAllBytes(file) : Encoding.UTF8.GetBytes($"Nothing at {request}.");
                    var answer = Encoding.UTF8.GetBytes($"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Type: application/octet-stream\r\n" +
                                                        $"Content-Length: {content.Length}\r\nConnection: close\r\n\r\n");
                    stream.Write(answer, 0, answer.Length);
                    stream.Write(content, 0, content.Length);
                    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request} {(found ? 200 : 404)} {content.Length} bytes");
                }
            }
            catch (Exception e) when (e is ObjectDisposedException || e is SocketException || e is IOException)
            {
                // Stopped, or the connection broke
            }
        }

        private void Accept(IAsyncResult result)
        {
            TcpClient client;
            try
            {
                client = _listener.EndAcceptTcpClient(result);
                _listener.BeginAcceptTcpClient(Accept, null);
            }
            catch (Exception e) when (e is ObjectDisposedException || e is SocketException)
            {
                return; // stopped
            }

            try
            {
                using (client)
                using (var stream = new SslStream(client.GetStream()))
                {
                    client.ReceiveTimeout = client.SendTimeout = 30000;
                    stream.AuthenticateAsServer(_ca.ServerCertificate, false, SslProtocols.Tls12, false);
                    Serve(stream);
                }
            }
            catch (Exception e)
            {
                // Whatever breaks a connection ends it only
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} Connection failed: {e.GetBaseException().Message}");
            }
        }

        // Request line, header fields, Content-Length body in; status line, JSON body out
        private void Serve(Stream stream)
        {
            var head = "";
            while (!head.EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                var octet = stream.ReadByte();
                head += octet >= 0 ? (char) octet : throw new IOException("The request ended early.");
            }

            var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in lines.Skip(1).Select(line => line.Split(new[] { ':' }, 2)).Where(field => field.Length == 2))
            {
                headers[field[0].Trim()] = field[1].Trim();
            }

            var content = new byte[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
            for (var read = 0; read < content.Length;)
            {
                var count = stream.Read(content, read, content.Length - read);
                read += count > 0 ? count : throw new IOException("The request ended early.");
            }

            var (method, target) = (lines[0].Split(' ')[0], lines[0].Split(' ')[1]);
            JToken body;
            var status = 200;
            try
            {
                body = Route(method, target.Split('?')[0].TrimStart('/'), headers, Encoding.UTF8.GetString(content));
            }
            catch (Exception e)
            {
                var error = e as HttpError ?? new HttpError(500, e.Message);
                status = error.Status;
                body = new JObject { ["id"] = Reason(status).ToLowerInvariant().Replace(' ', '-'), ["message"] = error.Message };
                ((JObject) body).Merge(error.Details);
            }

            var json = body.ToString(Formatting.None);
            var answer = Encoding.UTF8.GetBytes($"HTTP/1.1 {status} {Reason(status)}\r\nContent-Type: application/json\r\n" +
                                                $"Content-Length: {Encoding.UTF8.GetByteCount(json)}\r\nConnection: close\r\n\r\n{json}");
            stream.Write(answer, 0, answer.Length);
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {method} {target} {status} {(status == 200 ? "" : body["message"])}");
        }

        private JToken Route(string method, string path, Dictionary<string, string> headers, string text)
        {
            var (min, max) = (_config.ApiVersions[0], _config.ApiVersions[1]);
            headers.TryGetValue("Api-Version", out var apiVersion);
            if (!int.TryParse(apiVersion, out var version) || version < min || version > max)
            {
                throw new HttpError(406, $"API version '{apiVersion}' is not within {min}-{max}.",
                    new JObject { ["minSupportedVersion"] = min, ["maxSupportedVersion"] = max });
            }

            var body = text.Trim().Length == 0 ? new JObject() : JObject.Parse(text);
            var (user, token) = OpenPaths.Contains(path) || path.StartsWith(Providers) ? (null, null) : Authorize(headers, path);
            var claimSuffix = (string) body.SelectToken("remedyProperties.claimSuffix");
            switch (method + " " + path)
            {
                case "GET api/v1/certificates/ca":
                case "GET api/v1/certificates/ca/next":
                    return new JObject { ["certificate"] = _ca.CaPem };
                case "POST api/v1/certificates/vpn":
                    var p12 = _ca.IssueClientCertificate("vpn-" + Guid.NewGuid(), (string) token["distinguishedName"], "", false);
                    return new JObject { ["certificate"] = Convert.ToBase64String(p12) };
                case "GET " + Providers:
                    return new JArray(_config.Providers.Select(Describe));
                case "POST api/v1/authentication":
                    return Authenticate(path, body);
                case "POST api/v1/authentication/refresh":
                    return new JObject { ["claimsToken"] = Reissue(token, null) };
                case "POST api/v1/authentication/otp":
                    CheckOtp(user, body);
                    return new JObject { ["claimsToken"] = Reissue(token, claimSuffix) };
                case "POST api/v1/authentication/password":
                    return (body["signedData"] is JObject signedData ? CertificateUser(signedData) == user : user.Password != null && user.Password == (string) body["password"])
                        ? new JObject { ["claimsToken"] = Reissue(token, claimSuffix) }
                        : throw new HttpError(401, "The password is not valid.");
                case "POST api/v1/authentication/otp-seed":
                    return Seed(SignIn(path, body).User);
                case "POST api/v1/otp-seed":
                    return body["password"]?.Type == JTokenType.String && (string) body["password"] != user.Password
                        ? throw new HttpError(401, "The password is not valid.")
                        : Seed(user);
                case "POST api/v1/authorization":
                    return Authorization(user);
                case "POST api/v1/device-scripts":
                    return new JArray((body["names"] as JArray ?? new JArray()).Values<string>().Where(_scripts.ContainsKey)
                        .Select(name => new JObject { ["name"] = name, ["content"] = _scripts[name] }));
            }

            var provider = method == "GET" && path.StartsWith(Providers + "/") && Guid.TryParse(path.Substring(Providers.Length + 1), out var id)
                ? _config.Providers.Find(candidate => candidate.Id == id)
                : null;
            return provider != null ? Describe(provider) : throw new HttpError(404, $"Nothing at {method} /{path}.");
        }

        private JObject Describe(ProviderConfig provider) => new JObject
        {
            ["id"] = provider.Id, ["name"] = provider.Name, ["displayName"] = provider.DisplayName, ["type"] = provider.Type,
            ["default"] = provider == _config.Providers[0]
        };

        private JObject Authenticate(string path, JObject body)
        {
            var (user, provider) = SignIn(path, body);
            var deviceId = (string) body.SelectToken("device.deviceId");
            var cookie = _ca.Verify((string) body["onBoardingCookie"]);
            string newCookie = null;
            if (user.OnBoarding && ((string) cookie?["onBoarded"] != user.Username || (string) cookie["deviceId"] != deviceId))
            {
                if (body["otp"] == null)
                {
                    throw new HttpError(412, $"Device '{deviceId}' is not on-boarded for '{user.Username}'.", new JObject
                    {
                        ["otpRequired"] = user.OtpSecret != null || user.Push, ["username"] = user.Username,
                        ["otpMessage"] = user.Push ? "Confirm the push on your registered device to on-board this device."
                            : "Enter the one-time password of your authenticator app to on-board this device."
                    });
                }

                CheckOtp(user, body);
                newCookie = _ca.Sign(new JObject { ["onBoarded"] = user.Username, ["deviceId"] = deviceId, ["exp"] = Now() + 365 * 24 * 3600 });
            }

            return new JObject
            {
                ["claimsToken"] = Reissue(new JObject
                {
                    ["username"] = user.Username, ["distinguishedName"] = $"CN={user.Username},OU={provider.Name}", ["claims"] = user.Claims.DeepClone()
                }, null),
                ["onBoardingCookie"] = newCookie,
                ["onDemandClaims"] = _config.OnDemandClaims.DeepClone(),
                ["deviceScriptChecksums"] = new JArray(_scripts.Select(script => new JObject
                {
                    ["name"] = script.Key, ["checksum"] = CertificateAuthority.Sha256Hex(Encoding.UTF8.GetBytes(script.Value))
                })),
                ["inactivityTimeoutMinutes"] = _config.InactivityTimeoutMinutes,
                ["dnsServers"] = new JArray(_config.DnsServers),
                ["dnsSearchDomains"] = new JArray(_config.DnsSearchDomains)
            };
        }

        // An entitlement token per site the user is entitled to
        private JObject Authorization(UserConfig user) => new JObject
        {
            ["entitlementTokens"] = new JArray(_config.Sites.Where(site => user.Entitlements.ContainsKey((string) site["name"])).Select(site => _ca.Sign(new JObject
            {
                ["siteInfo"] = site.DeepClone(),
                ["siteEntitlements"] = new JObject
                {
                    ["name"] = site["name"].DeepClone(),
                    ["entitlements"] = new JArray(user.Entitlements[(string) site["name"]].Select(name => new JObject { ["name"] = name }))
                },
                ["username"] = user.Username,
                ["exp"] = Expiry()
            }))),
            ["messageOfTheDay"] = _config.MessageOfTheDay, ["clientUpdateUrl"] = _config.ClientUpdateUrl
        };

        // The user of an authentication body: "username" and "password", or "signedData" for a certificate provider
        private (UserConfig User, ProviderConfig Provider) SignIn(string path, JObject body)
        {
            var provider = _config.Providers.Find(candidate => candidate.Name == (string) body["providerName"])
                           ?? throw new HttpError(404, $"No identity provider '{body["providerName"]}'.");
            var user = provider.Type == "Certificate"
                ? CertificateUser(body["signedData"] as JObject)
                : _config.Users.Find(candidate => candidate.Password != null && candidate.Username == (string) body["username"]
                                                                              && candidate.Password == (string) body["password"]);
            FailIfConfigured(user ?? throw new HttpError(401, "Wrong username or password."), path);
            return (user, provider);
        }

        // The user whose certificate, issued by the CA, signed "PROVIDER:UNIXTIME" of the last 5 minutes
        private UserConfig CertificateUser(JObject signedData)
        {
            try
            {
                var certificate = new X509Certificate2(Convert.FromBase64String((string) signedData?["certificate"]));
                var data = (string) signedData["data"] ?? "";
                using (var key = certificate.GetRSAPublicKey())
                {
                    if (_ca.IsIssued(certificate) && Math.Abs(Now() - long.Parse(data.Substring(data.LastIndexOf(':') + 1))) <= 300
                        && key.VerifyData(Encoding.UTF8.GetBytes(data), Convert.FromBase64String((string) signedData["signature"]),
                            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    {
                        return _config.Users.Find(candidate => candidate.Subject != null && Name(candidate.Subject) == Name(certificate.Subject))
                               ?? throw new HttpError(401, $"No user has the certificate '{certificate.Subject}'.");
                    }
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException || e is CryptographicException)
            {
                // Not signed data of a certificate
            }

            throw new HttpError(401, "The signed data does not verify with a certificate of the CA.");
        }

        // "CN=a,O=b" is "O=b, CN=a"
        private static string Name(string subject) => string.Join(",", subject.Split(',').Select(part => part.Trim()).OrderBy(part => part));

        // A valid claims token that names a configured user
        private (UserConfig, JObject) Authorize(Dictionary<string, string> headers, string path)
        {
            headers.TryGetValue("Authorization", out var authorization);
            var token = authorization?.StartsWith("Bearer ") == true ? _ca.Verify(authorization.Substring(7)) : null;
            var user = token?["tokenId"] == null ? null : _config.Users.Find(candidate => candidate.Username == (string) token["username"]);
            FailIfConfigured(user ?? throw new HttpError(401, "The claims token is missing, invalid or expired."), path);
            return (user, token);
        }

        private static void FailIfConfigured(UserConfig user, string path)
        {
            if (user.FailWith.TryGetValue(path, out var status))
            {
                throw new HttpError(status, $"'{user.Username}' is configured to get {status} at {path}.");
            }
        }

        // The claims token with a new token id and expiry and the remedy's claim if one was won
        private string Reissue(JObject token, string claimSuffix)
        {
            var payload = (JObject) token.DeepClone();
            payload["tokenId"] = Guid.NewGuid().ToString();
            payload["exp"] = Expiry();
            if (claimSuffix != null)
            {
                payload["claims"][claimSuffix] = true;
            }

            return _ca.Sign(payload);
        }

        // "barcode": the otpauth URL as a QR code, base64 PNG
        private static JObject Seed(UserConfig user)
        {
            if (user.OtpSecret == null)
            {
                return new JObject { ["type"] = user.Push ? "push" : "none", ["timeout"] = 30 };
            }

            var url = $"otpauth://totp/EvsaTix:{Uri.EscapeDataString(user.Username)}?secret={user.OtpSecret}&issuer=EvsaTix";
            return new JObject
            {
                ["type"] = "secret", ["secret"] = user.OtpSecret, ["otpAuthUrl"] = url,
                ["barcode"] = Convert.ToBase64String(PngByteQRCodeHelper.GetQRCode(url, QRCodeGenerator.ECCLevel.M, 4))
            };
        }

        // "otp": {"otp"}: RFC 6238 TOTP of the user's base32 secret (HMAC-SHA-1, 30 s, 6 digits), one step of skew
        private static void CheckOtp(UserConfig user, JObject body)
        {
            var otp = ((string) body.SelectToken("otp.otp"))?.Trim();
            if (user.Push && otp == "push")
            {
                return; // the user's registered device confirms the push
            }

            var key = new List<byte>();
            int buffer = 0, bits = 0;
            foreach (var value in (user.OtpSecret ?? "").ToUpperInvariant().TrimEnd('=').Select(c => "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c)))
            {
                buffer = buffer << 5 | value;
                if ((bits += 5) >= 8)
                {
                    key.Add((byte) (buffer >> (bits -= 8)));
                }
            }

            using (var hmac = new HMACSHA1(key.ToArray()))
            {
                for (var step = Now() / 30 - 1; key.Count > 0 && otp != null && step <= Now() / 30 + 1; step++)
                {
                    var hash = hmac.ComputeHash(Enumerable.Reverse(BitConverter.GetBytes(step)).ToArray());
                    var offset = hash[19] & 0x0F;
                    if ((((hash[offset] & 0x7F) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3]) % 1000000).ToString("D6") == otp)
                    {
                        return;
                    }
                }
            }

            throw new HttpError(401, "The one-time password is not valid.");
        }

        private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private long Expiry() => Now() + _config.ClaimsTokenLifetimeSeconds;

        private static string Reason(int status) =>
            status == 422 ? "Unprocessable Entity" : Regex.Replace(((HttpStatusCode) status).ToString(), "(?<=[a-z])(?=[A-Z])", " ");

        private sealed class HttpError : Exception
        {
            public HttpError(int status, string message, JObject details = null) : base(message)
            {
                Status = status;
                Details = details;
            }

            public int Status { get; }

            public JObject Details { get; }
        }
    }
}
