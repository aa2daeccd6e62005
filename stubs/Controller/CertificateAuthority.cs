using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EvsaTixController
{
    // The CA in the data directory, made with openssl on first start and reused: ca.pem, ca.key, ca.p12, server.p12
    // (localhost), <username>.p12. Tokens: base64url(header).base64url(payload).base64url(RS256 of "header.payload")
    internal sealed class CertificateAuthority
    {
        private const string PfxPassword = "evsatix-controller";
        private static readonly string TokenHeader = Base64Url(Encoding.ASCII.GetBytes("{\"alg\":\"RS256\",\"typ\":\"JWT\"}"));

        private readonly string _directory;
        private readonly X509Certificate2 _certificate;
        private readonly RSA _key;

        public CertificateAuthority(string directory)
        {
            _directory = directory;
            Directory.CreateDirectory(directory);
            if (!File.Exists(FilePath("ca.p12")))
            {
                // What an earlier CA issued is of no use now
                Array.ForEach(Directory.GetFiles(directory, "*.p12"), File.Delete);
                Issue("ca", "CN=EvsaTix Controller CA", PfxPassword);
                Issue("server", "CN=localhost", PfxPassword, "basicConstraints=CA:FALSE", "extendedKeyUsage=serverAuth",
                    "subjectAltName=DNS:localhost,IP:127.0.0.1");
            }

            CaPem = File.ReadAllText(FilePath("ca.pem"));
            _certificate = new X509Certificate2(File.ReadAllBytes(FilePath("ca.p12")), PfxPassword, X509KeyStorageFlags.Exportable);
            _key = _certificate.GetRSAPrivateKey();
            ServerCertificate = new X509Certificate2(File.ReadAllBytes(FilePath("server.p12")), PfxPassword);
            Fingerprint = Sha256Hex(_certificate.RawData);
        }

        public string CaPem { get; }

        public string Fingerprint { get; }

        public X509Certificate2 ServerCertificate { get; }

        public static string Sha256Hex(byte[] data)
        {
            using (var sha256 = SHA256.Create())
            {
                return string.Concat(sha256.ComputeHash(data).Select(b => b.ToString("x2")));
            }
        }

        // <name>.p12 of a client certificate issued now or, if kept, earlier
        public byte[] IssueClientCertificate(string name, string subject, string password, bool keep)
        {
            var p12 = keep && File.Exists(FilePath(name + ".p12"))
                ? File.ReadAllBytes(FilePath(name + ".p12"))
                : Issue(name, subject, password, "basicConstraints=CA:FALSE", "extendedKeyUsage=clientAuth");
            if (!keep)
            {
                Array.ForEach(Directory.GetFiles(_directory, name + ".*"), File.Delete);
            }

            return p12;
        }

        public bool IsIssued(X509Certificate2 certificate)
        {
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                chain.ChainPolicy.ExtraStore.Add(new X509Certificate2(_certificate.RawData));
                return chain.Build(certificate) && chain.ChainElements.Count == 2 && chain.ChainElements[1].Certificate.Thumbprint == _certificate.Thumbprint;
            }
        }

        public string Sign(JObject payload)
        {
            var signed = TokenHeader + "." + Base64Url(Encoding.UTF8.GetBytes(payload.ToString(Formatting.None)));
            lock (_key)
            {
                return signed + "." + Base64Url(_key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }

        // The payload of an unexpired token ("exp": unix seconds) this CA signed, else null
        public JObject Verify(string token)
        {
            var parts = token?.Split('.');
            try
            {
                lock (_key)
                {
                    if (parts?.Length != 3 || parts[0] != TokenHeader || !_key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]),
                            FromBase64Url(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    {
                        return null;
                    }
                }

                var payload = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
                return (long?) payload["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? payload : null;
            }
            catch (Exception e) when (e is FormatException || e is JsonException || e is ArgumentException)
            {
                return null;
            }
        }

        // NAME.key, .pem and .p12 (PBE-SHA1-3DES: Mono reads it) for the subject "CN=x,O=y"; the CA signs itself
        private byte[] Issue(string name, string subject, string password, params string[] extensions)
        {
            OpenSsl(new[] { "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "825", "-keyout", FilePath(name + ".key"), "-out", FilePath(name + ".pem"),
                    "-subj", "/" + string.Join("/", subject.Split(',').Select(part => part.Trim())) }
                .Concat(name == "ca" ? new string[0] : new[] { "-CA", FilePath("ca.pem"), "-CAkey", FilePath("ca.key") })
                .Concat(extensions.SelectMany(extension => new[] { "-addext", extension })).ToArray());
            OpenSsl("pkcs12", "-export", "-in", FilePath(name + ".pem"), "-inkey", FilePath(name + ".key"), "-out", FilePath(name + ".p12"),
                "-passout", "pass:" + password, "-certpbe", "PBE-SHA1-3DES", "-keypbe", "PBE-SHA1-3DES", "-macalg", "sha1");
            return File.ReadAllBytes(FilePath(name + ".p12"));
        }

        private static void OpenSsl(params string[] arguments)
        {
            var startInfo = new ProcessStartInfo("openssl", string.Join(" ", arguments.Select(argument => "\"" + argument + "\"")))
            {
                UseShellExecute = false, RedirectStandardError = true
            };
            using (var process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"openssl {arguments[0]} failed: {error.Trim()}");
                }
            }
        }

        private string FilePath(string name) => Path.Combine(_directory, name);

        private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static byte[] FromBase64Url(string text)
        {
            var base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
