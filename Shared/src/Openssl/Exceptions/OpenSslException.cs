/*
 * Declares connection and certificate exceptions that all derive from IOException, so a handler
 * catching IOException also catches connect, DNS and certificate failures.
 */
using System;
using System.IO;

namespace Shared.Openssl.Exceptions
{
    /// <summary>
    /// General OpenSsl Exception
    /// </summary>
    public class OpenSslConnectException : IOException
    {

        /// <summary>
        /// General OpenSsl Exceptions.
        /// </summary>
        /// <param name="message">Any message that might describe the error.</param>
        public OpenSslConnectException(string message) : base(message)
        {
        }
    }

    public class DnsNotResolvedException : IOException
    {
        public DnsNotResolvedException(string message) : base(message)
        {
        }
    }

    public class CertificateInvalidException : IOException
    {
        public CertificateInvalidException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A host name mismatch is a subtype of CertificateInvalidException, so handlers for invalid
    /// certificates catch it too; its message is fixed.
    /// </summary>
    public class CertificateHostnameNotMatchedException : CertificateInvalidException
    {
        public CertificateHostnameNotMatchedException() : base(
            message: "Hostname doesn't match the server's certificate.")
        {
        }
    }
}
