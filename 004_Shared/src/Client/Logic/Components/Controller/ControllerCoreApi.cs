using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.Logic.Components.Controller.Const;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Openssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// The HTTPS REST client of the controller; the server certificate must chain to the controller's CA certificate.
    /// </summary>
    public class ControllerCoreApi
    {
        private const int ClientApiVersion = 4;

        private readonly int _connectionTimeout;
        private Uri _baseUri;
        private int _apiVersion = ClientApiVersion;
        private X509Certificate2 _caCertificate;

        /// <param name="connectionTimeout">Seconds a request may take.</param>
        public ControllerCoreApi(int connectionTimeout)
        {
            _connectionTimeout = connectionTimeout;
        }

        public bool IsInitialized => _baseUri != null;

        public void CleanUp()
        {
            _baseUri = null;
            _caCertificate = null;
        }

        public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCertificate)
        {
            _baseUri = BaseUri(controllerUrl);
            _apiVersion = apiVersion;
            _caCertificate = caCertificate == null ? null : new X509Certificate2(OpenSslProvider.GetCertificateBytes(caCertificate));
        }

        /// <summary>
        /// Connects to the controller with the CA certificate and checks that it answers as a compatible controller.
        /// </summary>
        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            ReinitializeFetcher(controllerUrl, ClientApiVersion, caCertificate);
            try
            {
                GetProviderNames();
            }
            catch (HttpNotAcceptableException e)
            {
                CleanUp();
                var error = ControllerErrorContract.TranslateControllerHttpBody(e.Body);
                throw new ApiVersionIncompatibleException(
                    $"API version {ClientApiVersion} is not within {error?.MinSupportedVersion}-{error?.MaxSupportedVersion}.", e);
            }
            catch (Exception)
            {
                CleanUp();
                throw;
            }
        }

        /// <summary>
        /// The CA certificate the controller offers, read without checking the server certificate.
        /// </summary>
        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            return Request<CertificateContract>("GET", new Uri(BaseUri(controllerUrl), ControllerPaths.CaCertificate), null, null, null, true).Certificate;
        }

        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            return Call<CertificateContract>("GET", ControllerPaths.NextCaCertificate, null, claimsToken).Certificate;
        }

        public string GetVpnCertificate(ClaimsToken claimsToken)
        {
            return Call<CertificateContract>("POST", ControllerPaths.VpnCertificate, new { }, claimsToken).Certificate;
        }

        public List<IdentityProvider> GetProviderNames()
        {
            return Call<List<ProviderNameObject>>("GET", ControllerPaths.IdentityProviders, null, null)
                .Select(IdentityProvider.Create).Where(provider => provider != null).ToList();
        }

        public IdentityProvider GetIdentityProviderByName(string name)
        {
            return GetProviderNames().Find(provider => provider.DisplayName == name);
        }

        public IdentityProvider GetIdentityProviderById(Guid id)
        {
            return IdentityProvider.Create(Call<ProviderNameObject>("GET", ControllerPaths.IdentityProviders + "/" + id, null, null));
        }

        public AuthenticationResponse GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie)
        {
            var body = AuthenticationBody(provider, deviceInfo);
            body["onBoardingCookie"] = onBoardingCookie;
            return Call<AuthenticationResponse>("POST", ControllerPaths.Authentication, body, claimsToken, provider);
        }

        public AuthenticationResponse OnBoardWithOtp(IdentityProvider identityProvider, DeviceInfo deviceInfo, string otp, string oldState, int timeout)
        {
            var body = AuthenticationBody(identityProvider, deviceInfo);
            body["otp"] = CreateOtpContract("Otp", otp, oldState, timeout);
            return Call<AuthenticationResponse>("POST", ControllerPaths.Authentication, body, null, identityProvider, timeout);
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            return Call<OtpSeedContract>("POST", ControllerPaths.OnBoardingOtpSeed, AuthenticationBody(provider, deviceInfo), null, provider)?.ToOtpSeed();
        }

        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            return Call<OtpSeedContract>("POST", ControllerPaths.OtpSeed, new { providerId, password }, claimsToken)?.ToOtpSeed();
        }

        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            var type = info.Push ? "Push" : info.FIDO2 ? "Fido2" : "Otp";
            var body = new
            {
                remedyProperties = new EnterPasswordRemedyProperties(info.RemedyProperties),
                otp = CreateOtpContract(type, info.Otp, info.State, info.Timeout)
            };
            return Call<AuthenticationResponse>("POST", ControllerPaths.OtpAuthentication, body, claimsToken, extraTimeout: info.Timeout).ClaimsToken;
        }

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            return Call<AuthenticationResponse>("POST", ControllerPaths.PasswordAuthentication, info, claimsToken).ClaimsToken;
        }

        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            return Call<AuthenticationResponse>("POST", ControllerPaths.RefreshAuthentication, new { }, claimsToken).ClaimsToken;
        }

        public AuthorizationData Authorize(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken)
        {
            var body = new
            {
                untrustedClaimsToken = untrustedClaimsToken == null ? null : TokenParser.CreateUntrustedClaimsToken(untrustedClaimsToken)
            };
            return Call<AuthorizationData>("POST", ControllerPaths.Authorization, body, claimsToken);
        }

        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            return Call<List<DeviceScriptFileContract>>("POST", ControllerPaths.DeviceScripts, new { names = scriptsToDownload.ToList() }, claimsToken);
        }

        private static Uri BaseUri(ControllerUrl controllerUrl)
        {
            return new Uri(controllerUrl.Url.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/");
        }

        private static Dictionary<string, object> AuthenticationBody(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            var body = provider.CreateAuthenticationBody();
            body["device"] = deviceInfo;
            return body;
        }

        private static OtpContract CreateOtpContract(string type, string otp, string state, int timeout)
        {
            var contract = state == null ? new OtpContract { Type = type } : new RadiusOtpContract { State = state };
            contract.Otp = otp;
            contract.Timeout = timeout;
            return contract;
        }

        /// <param name="provider">A certificate provider's certificate authenticates the TLS connection.</param>
        private T Call<T>(string method, string path, object body, ClaimsToken claimsToken, IdentityProvider provider = null, int extraTimeout = 0)
        {
            return Request<T>(method, new Uri(_baseUri, path), body, claimsToken,
                (provider as CertificateIdentityProvider)?.Certificate, false, extraTimeout);
        }

        private T Request<T>(string method, Uri uri, object body, ClaimsToken claimsToken, X509Certificate clientCertificate,
            bool trustAnyServer, int extraTimeout = 0)
        {
            Log.Debug($"Controller request: {method} {uri}");
            var request = (HttpWebRequest) WebRequest.Create(uri);
            request.Method = method;
            request.Timeout = request.ReadWriteTimeout = (_connectionTimeout + extraTimeout) * 1000;
            request.KeepAlive = false; // a connection is checked against the CA it was opened with
            request.AllowAutoRedirect = false;
            request.Accept = "application/json";
            request.Headers["Api-Version"] = _apiVersion.ToString();
            if (claimsToken != null)
            {
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + claimsToken.Token;
            }

            if (clientCertificate != null)
            {
                request.ClientCertificates.Add(clientCertificate);
            }

            SslPolicyErrors? rejected = null;
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
            {
                if (trustAnyServer || IsIssuedByCa(certificate, errors))
                {
                    return true;
                }

                rejected = errors;
                return false;
            };

            try
            {
                if (body != null)
                {
                    var data = Encoding.UTF8.GetBytes(body.ToJson());
                    request.ContentType = "application/json";
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }

                return Read<T>((HttpWebResponse) request.GetResponse());
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                return Read<T>(response);
            }
            catch (WebException) when (rejected != null)
            {
                Log.Warn($"Server certificate of '{uri.Host}' rejected ({rejected}).");
                throw rejected.Value.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch)
                    ? new CertificateHostnameNotMatchedException()
                    : new CertificateInvalidException(I18NHelper.Localize("Exception.InvalidCert"));
            }
            catch (WebException e)
            {
                throw new IOException(e.Message, e);
            }
        }

        private static T Read<T>(HttpWebResponse response)
        {
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
            {
                var body = reader.ReadToEnd();
                var code = new HttpResponseCode((int) response.StatusCode);
                if (code.Code == 303)
                {
                    throw new HttpSeeOtherException(response.StatusDescription, body, response.Headers["Location"]);
                }

                if (!code.IsSuccess)
                {
                    throw code.ToException(new HttpResponseMessage(response.StatusDescription), null, body);
                }

                return Serializer.ToObject<T>(body);
            }
        }

        /// <summary>
        /// The server certificate is valid for the host and chains to the controller's CA certificate.
        /// </summary>
        private bool IsIssuedByCa(X509Certificate certificate, SslPolicyErrors errors)
        {
            if (_caCertificate == null || certificate == null || (errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
            {
                return false;
            }

            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                chain.ChainPolicy.ExtraStore.Add(_caCertificate);
                return chain.Build(new X509Certificate2(certificate)) &&
                       chain.ChainElements[chain.ChainElements.Count - 1].Certificate.Thumbprint == _caCertificate.Thumbprint;
            }
        }
    }
}
