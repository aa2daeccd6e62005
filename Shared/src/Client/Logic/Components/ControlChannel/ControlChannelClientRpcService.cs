/*
 * Handles gateway-to-client JSON-RPC notifications, with the wire method names taken from the
 * JsonRpcMethod attributes. Each handler converts its JSON argument with ConvertToContract and
 * drops the message with a warning if that yields null. It then logs at debug level, builds a
 * client-side type and calls the matching method of the receiver passed to the constructor. Remedy
 * names come from ParseRemedyName, while app updates are deserialized straight into a dictionary.
 */
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using Shared.Utility.Json;

using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel
{
    /**
     * Json-RPC service for the control-channel client. Translates json data received from gateway into local objects
     * and calls respective handling methods.
     **/
    public class ControlChannelClientRpcService
    {
        private readonly IControlChannelRemedyEvents _receiver;

        public ControlChannelClientRpcService(IControlChannelRemedyEvents receiver)
        {
            _receiver = receiver;
        }

        [JsonRpcMethod("display-message")]
        public void DisplayMessage(JToken token)
        {
            if (!ConvertToContract(token, out DisplayMessageContract displayMessageContract))
            {
                return;
            }

            Log.Debug($"Display Message '{displayMessageContract.Message}'");
            _receiver.HandleDisplayMessage(new RemedyDisplayMessage(
                displayMessageContract.Message,
                displayMessageContract.ActionIdentifier));
        }

        [JsonRpcMethod("otp-authentication")]
        public void OtpAuthentication(JToken token)
        {
            if (!ConvertToContract(token, out OtpContract otpContract))
            {
                return;
            }

            Log.Debug($"On Otp '{otpContract.ProviderId}'");
            // ProviderId goes through the Guid constructor here, whereas the password handler
            // passes its ProviderId on as it is.
            _receiver.HandleOtp(new RemedyOtp(otpContract.Message, new RemedyProperties(
                otpContract.ClaimSuffix,
                new System.Guid(otpContract.ProviderId),
                ParseRemedyName(otpContract)), otpContract.ActionIdentifier));
        }

        [JsonRpcMethod("password-authentication")]
        public void PasswordAuthentication(JToken token)
        {
            if (!ConvertToContract(token, out PasswordAuthenticationContract passwordContract))
            {
                return;
            }

            Log.Debug($"On EnterPassword '{passwordContract.Message}'");
            _receiver.HandleEnterPassword(new RemedyEnterPassword(passwordContract.Message,
                new RemedyProperties(passwordContract.ClaimSuffix,
                    passwordContract.ProviderId,
                    ParseRemedyName(passwordContract)), passwordContract.ActionIdentifier));
        }

        [JsonRpcMethod("reason")]
        public void Reason(JToken token)
        {
            if (!ConvertToContract(token, out ReasonContract reasonContract))
            {
                return;
            }

            Log.Debug($"On Reason '{reasonContract.Message}'");
            _receiver.HandleReason(new RemedyReason(
                reasonContract.Message,
                new RemedyProperties(reasonContract.ClaimSuffix, System.Guid.Empty,
                    ParseRemedyName(reasonContract)), reasonContract.ActionIdentifier));
        }

        [JsonRpcMethod("token-renewal-notification")]
        public void TokenRenewalNotification(JToken token)
        {
            if (!ConvertToContract(token, out TokenRenewalNotificationContract renewalContract))
            {
                return;
            }

            Log.Debug($"On Token renewal notification '{renewalContract.Id}'");
            _receiver.HandleTokenRenewal(new TokenRenewal(renewalContract.Id, renewalContract.TimeLeft));
        }

        [JsonRpcMethod("token-revocation")]
        public void TokenRevocation(JToken token)
        {
            if (!ConvertToContract(token, out TokenRevocationContract revocationContract))
            {
                return;
            }

            Log.Debug($"On Token revocation notification '{revocationContract.Id}'");
            _receiver.HandleTokenRevocation(new TokenRevocation(
                revocationContract.Id,
                revocationContract.Reason,
                revocationContract.TimeLeft));
        }

        [JsonRpcMethod("session-removed")]
        public void SessionRemoved(JToken token)
        {
            if (!ConvertToContract(token, out SessionRemovedContract sessionRemovedContract))
            {
                return;
            }

            Log.Debug($"On Session removed notification '{sessionRemovedContract.Reason}'");
            _receiver.HandleSessionRemoved(new SessionRemoved(
                sessionRemovedContract.Reason));
        }

        [JsonRpcMethod("app-update")]
        public void AppUpdate(JObject apps)
        {
            // The guard avoids serializing the whole object back to JSON when debug logging is
            // off.
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"On Apps Update notification '{Serializer.ToJson(apps)}'");
            }
            var appsDictionary = apps.ToObject<Dictionary<string, AppContract>>();
            _receiver.HandleAppUpdate(new AppsContract{Apps = appsDictionary});
        }

        /// <summary>
        /// Name wins unless it is null or empty. For example, Name "" with DisplayName "Primary"
        /// gives "Primary". If both are empty, DisplayName is returned as it is.
        /// </summary>
        private static string ParseRemedyName(RemedyContract contract)
        {
            if (string.IsNullOrEmpty(contract.Name))
            {
                return contract.DisplayName;
            }
            else
            {
                return contract.Name;
            }
        }

        /// <summary>
        /// Returns false only when ToObject yields null, as it does for a JSON null token with a
        /// reference-type T. On false the handlers return without calling the receiver.
        /// </summary>
        private static bool ConvertToContract<T>(JToken token, out T convertedContract)
        {
            convertedContract = token.ToObject<T>();

            if (convertedContract != null)
            {
                return true;
            }

            Log.Warn("Failed to convert remedy contract.");
            return false;
        }
    }
}
