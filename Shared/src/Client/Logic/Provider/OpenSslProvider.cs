using System;
using System.Linq;
using System.Security.Cryptography;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// Certificate helpers for PEM text as the controller hands it out.
    /// </summary>
    public static class OpenSslProvider
    {
        /// <summary>
        /// SHA-256 of the DER encoding, lowercase hex without separators (as in the profile link).
        /// </summary>
        public static string GetCertificateFingerprintSha256(string certificate)
        {
            using (var sha256 = SHA256.Create())
            {
                return string.Concat(sha256.ComputeHash(GetCertificateBytes(certificate)).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// The DER bytes of a PEM certificate (the BEGIN/END lines are optional).
        /// </summary>
        public static byte[] GetCertificateBytes(string certificate)
        {
            var base64 = string.Concat(certificate.Split('\n').Select(line => line.Trim()).Where(line => !line.StartsWith("-----")));
            return Convert.FromBase64String(base64);
        }
    }
}
