using System;
using System.Text;
using Shared.Utility.Json;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Reads and writes the JWT-like tokens: base64url "header.payload.signature" with a JSON payload.
    /// </summary>
    public static class TokenParser
    {
        private static readonly string UnsignedHeader = Encode("{\"alg\":\"none\",\"typ\":\"JWT\"}");

        /// <summary>
        /// The device claims as an unsigned token (empty signature): the gateway treats them as untrusted.
        /// </summary>
        public static string CreateUntrustedClaimsToken(UntrustedClaimsToken untrustedClaimsToken)
        {
            return UnsignedHeader + "." + Encode(untrustedClaimsToken.Plain.ToJson()) + ".";
        }

        /// <summary>
        /// Reads the payload of a token; a malformed token throws a <see cref="FormatException"/>.
        /// </summary>
        public static T ReadPayload<T>(string token)
        {
            var parts = token?.Split('.');
            if (parts == null || parts.Length != 3)
            {
                throw new FormatException("The token is not of the form 'header.payload.signature'.");
            }

            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            return Serializer.ToObject<T>(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
        }

        private static string Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
