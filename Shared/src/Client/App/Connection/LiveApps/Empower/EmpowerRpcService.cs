/*
 * Each public method takes the arguments of one incoming JSON-RPC request and logs it. Most then
 * wrap the arguments in a contract, put that in a matching contract-logic object, and return
 * whatever EmpowerIncomingContractLogic.ContractResponse produces for it. Calls that change
 * settings or log in run OnlyAllowMainConnection first, and it throws before any contract is built
 * when this instance does not serve the main connection. The respond*, activate/deactivate, app*
 * and setLocale handlers skip that check and run on any connection. ready goes to the action
 * center instead, and logout, disconnect and quit return nothing.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Authentication;
using Shared.Client.Logic.Components.Ui.Authentication.Types;
using Shared.Client.Logic.Components.Ui.Authentication.Types.Certificate;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Logic.Components.Ui.Saml.Types;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower {
	public class EmpowerRpcService {
		private readonly EmpowerActionCenter _empowerActionCenter;
		private readonly EmpowerIncomingContractLogic _incomingContractLogic;
		/// <summary>
		/// Fixed at construction; when false, every handler that calls OnlyAllowMainConnection
		/// fails with error code -10 instead of doing its work.
		/// </summary>
		private readonly bool _isMainConnection;

		public EmpowerRpcService(
			EmpowerActionCenter empowerActionCenter,
			EmpowerIncomingContractLogic incomingContractLogic,
			bool isMainConnection
		) {
			_empowerActionCenter = empowerActionCenter;
			_incomingContractLogic = incomingContractLogic;
			_isMainConnection = isMainConnection;
		}

		/// <summary>
		/// Has no main-connection check and returns nothing. A call without arguments reaches the
		/// action center with AutoLogin set to true.
		/// </summary>
		public void ready(bool autoLogin = true) {
			_empowerActionCenter.Ready(new ReadyParams {
				AutoLogin = autoLogin
			});
		}

		public object setDisplayName(string name) {
			Log.Debug($"setDisplayName with '{name}'");
			// The check comes after logging, so rejected calls still leave a debug line. It comes
			// before the contract is built, so a rejected call never reaches contract logic.
			OnlyAllowMainConnection();
			return _incomingContractLogic.ContractResponse(new SetDisplayNameContractLogic(new SetDisplayNameContract {
				Name = name
			}));
		}

		public object setProfile(string profile) {
			Log.Debug($"setProfile to '{profile}'");
			OnlyAllowMainConnection();
			return _incomingContractLogic.ContractResponse(new SetProfileContractLogic(new SetProfileContract {
				Profile = profile
			}));
		}

		public object removeProfile(string profile) {
			Log.Debug($"removeProfile '{profile}'");
			OnlyAllowMainConnection();
			// Reuses SetProfileContract as the payload; only the contract-logic type tells removal
			// apart from setting.
			return _incomingContractLogic.ContractResponse(new RemoveProfileContractLogic(new SetProfileContract {
				Profile = profile
			}));
		}

		public object setAutoStart(bool autoStart) {
			Log.Debug($"SetAutoStart to '{autoStart}'");
			OnlyAllowMainConnection();
			return _incomingContractLogic.ContractResponse(new SetAutoStartContractLogic(new SetAutoStartContract {
				AutoStart = autoStart
			}));
		}

		public object setAutoSaml(bool autoSaml) {
			Log.Debug($"SetAutoSaml to '{autoSaml}'");
			OnlyAllowMainConnection();
			return _incomingContractLogic.ContractResponse(new SetAutoSamlContractLogic(new SetAutoSamlContract {
				AutoSaml = autoSaml
			}));
		}

		public object verifyUserApproval() {
			Log.Debug($"VerifyUserApproval");
			OnlyAllowMainConnection();
			return _incomingContractLogic.ContractResponse(new VerifyUserApprovalContractLogic(new VerifyUserApprovalContract()));
		}

		public object setProvidedUrl(string url) {
			Log.Debug($"SetProvidedUrl with '{url}'");
			OnlyAllowMainConnection();
			// Builds the same SetMimeUrlContractLogic as setMimeUrl, so both request names get
			// identical handling for the same url.
			return _incomingContractLogic.ContractResponse(new SetMimeUrlContractLogic(new UrlContract {
				Url = url
			}));
		}

		public object validateUrl(string url) {
			Log.Debug($"SetMimeUrl with '{url}'");
			OnlyAllowMainConnection();
			// Uses the same UrlContract payload as the set calls, but a separate logic type that
			// only validates.
			return _incomingContractLogic.ContractResponse(new ValidateUrlContractLogic(new UrlContract {
				Url = url
			}));
		}

		public object setMimeUrl(string url) {
			Log.Debug($"SetMimeUrl with '{url}'");
			OnlyAllowMainConnection();
			return _incomingContractLogic.ContractResponse(new SetMimeUrlContractLogic(new UrlContract {
				Url = url
			}));
		}

		public object setLocale(string locale) {
			Log.Debug($"setLocale to '{locale}'");
			// There is no main-connection check here, so any connection may change the locale.
			return _incomingContractLogic.ContractResponse(new SetLocaleContractLogic(new SetLocaleContract {
				Locale = locale
			}));
		}

		public object loginCredentials(string username, string password, bool rememberMe = false, bool useStoredCredentials = false) {
			// Only the username is logged; the password goes into the contract and nowhere else.
			Log.Debug($"LoginCredentials with username '{username}'");
			OnlyAllowMainConnection();
			// rememberMe and useStoredCredentials default to false when the request leaves them
			// out.
			return _incomingContractLogic.ContractResponse(new LoginCredentialsContractLogic(new LoginCredentialsContract {
				Username = username,
				Password = password,
				RememberMe = rememberMe,
				UseStoredCredentials = useStoredCredentials
			}));
		}

		public object loginSaml() {
			Log.Debug($"LoginSaml");
			OnlyAllowMainConnection();
			return _incomingContractLogic.ContractResponse(new LoginSamlContractLogic(new LoginSamlContract()));
		}

		public object loginCertificate(string thumbprint) {
			Log.Debug($"LoginCertificate");
			OnlyAllowMainConnection();
			return _incomingContractLogic.ContractResponse(new LoginCertificateContractLogic(new LoginCertificateContract {
				Thumbprint = thumbprint
			}));
		}

		public object loginMfaCode(string pin) {
			Log.Debug($"LoginMfaCode");
			OnlyAllowMainConnection();
			return _incomingContractLogic.ContractResponse(new LoginMfaCodeContractLogic(new LoginMfaCodeContract {
				Pin = pin
			}));
		}

		public object loginMfaFido2() {
			Log.Debug($"LoginMfaFido2");
			OnlyAllowMainConnection();
			// EmptyContract carries no data; the logic type alone selects the FIDO2 step.
			return _incomingContractLogic.ContractResponse(new LoginMfaFido2ContractLogic(new EmptyContract()));
		}

		public object loginMfaFido2Pin(string pin) {
			Log.Debug($"LoginMFaFido2Pin");
			OnlyAllowMainConnection();
			// Reuses LoginMfaCodeContract, the same pin payload that loginMfaCode sends.
			return _incomingContractLogic.ContractResponse(new LoginMfaFido2PinContractLogic(new LoginMfaCodeContract {
				Pin = pin
			}));
		}

		public object loginMfaPush() {
			Log.Debug($"LoginMfaPush");
			OnlyAllowMainConnection();
			return _incomingContractLogic.ContractResponse(new LoginMfaPushContractLogic(new EmptyContract()));
		}

		public object cancelLogin() {
			Log.Debug($"CancelLogin");
			OnlyAllowMainConnection();
			return _incomingContractLogic.ContractResponse(new CancelLoginContractLogic(new EmptyContract()));
		}

		public void logout() {
			Log.Debug($"Logout");
			OnlyAllowMainConnection();
			// Passes false, while quit passes true to the same Logout call; that flag is the only
			// difference between the two requests here.
			_incomingContractLogic.Logout(false);
		}

		public void disconnect() {
			Log.Debug($"Disconnect");
			OnlyAllowMainConnection();
			// Returns no response object, unlike the contract-based handlers.
			_incomingContractLogic.Disconnect();
		}

		public void quit() {
			// Logged at Info rather than Debug, unlike the other handlers.
			Log.Info("Quit request received from UI.");
			OnlyAllowMainConnection();
			// The true flag separates quitting from a plain logout, which passes false.
			_incomingContractLogic.Logout(true);
		}

		public object respondMotd(string id) {
			Log.Debug($"respondMotd with id: {id}");
			// Like the other respond handlers except respondClientUpdate, this runs on any
			// connection, and the id is passed through unchanged.
			return _incomingContractLogic.ContractResponse(new RespondMotdContractLogic(new RespondGenericContract {
				Id = id
			}));
		}

		public object respondUnsupportedShortcut(string id) {
			Log.Debug($"respondUnsupportedShortcut with id: {id}");
			return _incomingContractLogic.ContractResponse(new RespondUnsupportedShortcutContractLogic(new RespondGenericContract {
				Id = id
			}));
		}

		public object activateUserAction(string id) {
			Log.Debug($"activateUserAction with id: {id}");
			// activate and deactivate send the same UserActionContract shape; the logic type
			// decides which action is taken.
			return _incomingContractLogic.ContractResponse(new ActivateActionContractLogic(new UserActionContract {
				Id = id
			}));
		}

		public object deactivateUserAction(string id) {
			Log.Debug($"deactivateUserAction with id: {id}");
			return _incomingContractLogic.ContractResponse(new DeactivateActionContractLogic(new UserActionContract {
				Id = id
			}));
		}

		public object respondMessage(string id) {
			Log.Debug($"RespondMessage with id: {id}");
			return _incomingContractLogic.ContractResponse(new RespondMessageContractLogic(new RespondGenericContract {
				Id = id
			}));
		}

		public object respondReason(string id, string reason) {
			Log.Debug($"RespondReason with id:{id} and reason: {reason}");
			return _incomingContractLogic.ContractResponse(new RespondReasonContractLogic(new RespondReasonContract {
				Id = id,
				Reason = reason
			}));
		}

		public object respondRenewCredentials(string id, string password) {
			Log.Debug($"RespondRenewCredentials with id: {id}");
			// The password is placed only in the contract and stays out of the log line.
			return _incomingContractLogic.ContractResponse(new RespondRenewCredentialsContractLogic(new RespondCredentialsContract {
				Id = id,
				Password = password
			}));
		}

		public object respondRenewCertificate(string id) {
			Log.Debug($"RespondRenewCertificate with id: {id}");
			return _incomingContractLogic.ContractResponse(new RespondRenewCertificateContractLogic(new RespondGenericContract {
				Id = id
			}));
		}

		public object respondRenewSaml(string id) {
			Log.Debug($"RespondRenewCredentials with id: {id}");
			return _incomingContractLogic.ContractResponse(new RespondRenewSamlContractLogic(new RespondGenericContract {
				Id = id
			}));
		}

		public object respondMfaCode(string id, string pin) {
			Log.Debug($"RespondMfaCode with id: {id}");
			return _incomingContractLogic.ContractResponse(new RespondMfaContractLogic(new RespondMfaContract {
				Id = id,
				Pin = pin
			}));
		}

		public object respondMfaFido2(string id) {
			Log.Debug($"RespondMfaFido2 with id: {id}");
			return _incomingContractLogic.ContractResponse(new RespondMfaFido2ContractLogic(new RespondGenericContract {
				Id = id
			}));
		}

		public object respondMfaFido2Pin(string id, string pin) {
			Log.Debug($"RespondMfaFido2Pin with id: {id}");
			return _incomingContractLogic.ContractResponse(new RespondMfaFido2PinContractLogic(new RespondMfaContract {
				Id = id,
				Pin = pin
			}));
		}

		public object respondMfaPush(string id) {
			Log.Debug($"RespondMfaPush with id: {id}");
			// Sends a UserActionContract rather than the RespondGenericContract used by the other
			// respond handlers.
			return _incomingContractLogic.ContractResponse(new RespondMfaPushContractLogic(new UserActionContract {
				Id = id
			}));
		}

		public object respondEnterPassword(string id, string password) {
			Log.Debug($"respondEnterPassword with id: {id}");
			return _incomingContractLogic.ContractResponse(new RespondEnterPasswordContractLogic(new RespondCredentialsContract {
				Id = id,
				Password = password
			}));
		}


		public object respondEnterPasswordCertificate(string id) {
			Log.Debug($"respondEnterPasswordCertificate with id: {id}");
			return _incomingContractLogic.ContractResponse(new RespondEnterPasswordCertificateContractLogic(new RespondGenericContract {
				Id = id
			}));
		}

		public object respondEnterPasswordSaml(string id) {
			Log.Debug($"respondEnterPassword with id:{id}");
			return _incomingContractLogic.ContractResponse(new RespondEnterPasswordSamlContractLogic(new RespondGenericContract {
				Id = id
			}));
		}

		public object respondClientUpdate(string id) {
			Log.Debug($"respondClientUpdate with id: {id}");
			// This is the only respond handler that requires the main connection.
			OnlyAllowMainConnection();
			return _incomingContractLogic.ContractResponse(new RespondClientUpdateContractLogic(new RespondGenericContract {
				Id = id
			}));
		}


		public object appTriggered(string id) {
			Log.Debug($"appTriggered with id: {id}");
			return _incomingContractLogic.ContractResponse(new AppTriggeredContractLogic(new AppTriggeredContract {
				Id = id
			}));
		}

		public object appCanceled(string id = null) {
			Log.Debug($"respondAppCanceled with id: {id}");
			// The optional id is only logged; AppCanceledContract is built without it, so every
			// cancel request carries the same empty payload.
			return _incomingContractLogic.ContractResponse(new AppCanceledContractLogic(new AppCanceledContract()));
		}

		/// <summary>
		/// On the main connection it returns at once. Otherwise it logs a warning and throws
		/// LocalRpcException, which ends the calling handler before any contract logic is created.
		/// </summary>
		private void OnlyAllowMainConnection() {
			if (_isMainConnection) { return; }
			Log.Warn("API requires main connection");
			throw new LocalRpcException($"API can only be called from main connection") { ErrorCode = -10 }; // StreamJsonRpc answers -32000 to other exceptions
		}
	}
}
