using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Shared.Client.Logic.Components.Controller.Const;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Http.Header;
using Shared.Openssl;
using Shared.Openssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// The HTTPS REST client of the controller (OpenSslSocket + HttpConnection, one connection per request); the server
    /// certificate must chain to the controller's CA certificate.
    /// </summary>
    public class ControllerCoreApi
    {
        internal const int ClientApiVersion = 4;

        private readonly int _connectionTimeout;
        private Uri _baseUri;
        private int _apiVersion = ClientApiVersion;
        private string _caCertificate;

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
            _caCertificate = caCertificate;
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
            return Request<CertificateContract>("GET", new Uri(BaseUri(controllerUrl), ControllerPaths.CaCertificate), null, null, null).Certificate;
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

        public IdentityProvider GetIdentityProviderByDisplayName(string name)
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
            return Call<AuthenticationResponse>("POST", ControllerPaths.Authentication, body, claimsToken);
        }

        public AuthenticationResponse OnBoardWithOtp(IdentityProvider identityProvider, DeviceInfo deviceInfo, string otp, string oldState, int timeout)
        {
            var body = AuthenticationBody(identityProvider, deviceInfo);
            body["otp"] = CreateOtpContract("Otp", otp, oldState, timeout);
            return Call<AuthenticationResponse>("POST", ControllerPaths.Authentication, body, null, timeout);
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            return Call<OtpSeedContract>("POST", ControllerPaths.OnBoardingOtpSeed, AuthenticationBody(provider, deviceInfo), null)?.ToOtpSeed();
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

        private T Call<T>(string method, string path, object body, ClaimsToken claimsToken, int extraTimeout = 0)
        {
            if (_caCertificate == null)
            {
                throw new CertificateInvalidException(I18NHelper.Localize("Exception.InvalidCert"));
            }

            return Request<T>(method, new Uri(_baseUri, path), body, claimsToken, _caCertificate, extraTimeout);
        }

        /// <param name="caCertificate">The CA the server certificate must chain to; null: any server.</param>
        private T Request<T>(string method, Uri uri, object body, ClaimsToken claimsToken, string caCertificate, int extraTimeout = 0)
        {
            var headers = new HttpHeaderDictionary();
            headers.Add("Accept", "application/json");
            headers.Add("Api-Version", _apiVersion);
            if (claimsToken != null)
            {
                headers.Add("Authorization", "Bearer " + claimsToken.Token);
            }

            var socket = new OpenSslSocket(uri, caCertificate, null, _connectionTimeout, "Controller");
            socket.Connect();
            using (var connection = new HttpConnection(socket, new HttpHostname(uri.Authority)))
            {
                var response = connection.Request(new HttpMethod(method), new HttpUri(uri.PathAndQuery), new HttpMimeType("application/json"),
                    Encoding.UTF8.GetBytes(body?.ToJson() ?? ""), headers, extraTimeout);
                return Serializer.ToObject<T>(response.Body);
            }
        }
    }
}
