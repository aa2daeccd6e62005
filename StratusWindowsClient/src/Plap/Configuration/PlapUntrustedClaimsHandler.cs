/*
 * Extends the untrusted device-claims handler so that, for PLAP, claims updates and device scripts
 * can run in the signed-in user's context. It keeps the latest pipe stream transceiver from the
 * listener factory and, through its open event, the latest pipe connection. A newly opened
 * connection marks the claims token out of date so the claims are renewed. In service mode updates
 * run directly and scripts are disallowed; otherwise updates run under impersonation over the
 * current connection.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Windows.Shared.Pipe;
using Windows.Shared.Pipe.Interfaces;

namespace Stratus.WindowsClient.Plap.Configuration
{
    public class PlapUntrustedClaimsHandler : UntrustedClaimsHandler
    {
        /// <summary>
        /// Used to force renewal of the claims token when a user connection opens.
        /// </summary>
        private readonly ITokenProvider _tokenProvider;
        private readonly ISettingsManager _settingsManager;
        /// <summary>
        /// Guards replacing the transceiver and moving the OnPipeStreamOpen subscription onto the
        /// new one.
        /// </summary>
        private readonly object _transceiverLock = new object();

        /// <summary>
        /// Latest open pipe connection; set to null on disconnect and used for impersonation.
        /// </summary>
        private PipeCommunication _pipeCommunication;
        private IPipeStreamTransceiver _streamTransceiver;

        public static PlapUntrustedClaimsHandler CreateUntrustedClaimsHandler(IActionCenterConsumer actionCenter,
                                                                              AppConfiguration config,
                                                                              ITokenProvider tokenProvider)
        {
            // The script timeout and the claims update interval are read from the timeout
            // settings.
            return new PlapUntrustedClaimsHandler(actionCenter, config, config.SettingsManager.TimeoutSettings.RunScriptTimeout,
                                                  config.SettingsManager.TimeoutSettings.DeviceClaimsUpdateInterval, tokenProvider);
        }

        public PlapUntrustedClaimsHandler(IActionCenterConsumer actionCenter, AppConfiguration config, int scriptTimeout, int deviceClaimUpdateInterval, ITokenProvider tokenProvider) :
            base(actionCenter, config.SystemInformationProvider, config.DemandClaimProvider, config.DeviceScriptHandler, scriptTimeout,
                    deviceClaimUpdateInterval, ClientType.HeadlessPlap)
        {
            _tokenProvider = tokenProvider;
            _settingsManager = config.SettingsManager;
        }

        protected override void StartDeviceClaimsUpdate(UntrustedClaimsToken oldUntrustedClaimsToken, List<OnDemandClaimContract> onDemandClaims,
                                                        List<DeviceScriptChecksumContract> deviceScriptChecksums,
                                                        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            // UserLoginContextHandler sets IsService to false when the PLAP user's session starts
            // and back to true when it ends.
            if (_settingsManager.IsService)
            {
                Log.Debug("RunDeviceClaimsUpdate as service");
                UpdateDeviceClaims(oldUntrustedClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction);
            }
            else
            {
                Log.Debug("Impersonating user to RunDeviceClaimsUpdate");
                // With no pipe connection, Impersonate only logs, so the claims update is skipped.
                Impersonate(new ImpersonateScope(() =>
                {
                    UpdateDeviceClaims(oldUntrustedClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction);
                }));
            }
        }

        protected override bool CanRunDeviceScripts()
        {
            // Scripts may run only outside service mode, that is, while a user session can be
            // impersonated.
            return !_settingsManager.IsService;
        }

        public void AddStreamListener(IPipeStreamTransceiver pipeStreamTransceiver)
        {
            Log.Debug("Got new stream listener");
            lock (_transceiverLock)
            {
                // Unsubscribing from the previous transceiver means only the newest one can
                // replace the current pipe connection.
                if (_streamTransceiver != null)
                {
                    // remove handler on old block
                    _streamTransceiver.OnPipeStreamOpen -= OnPipeStreamOpen;
                }

                _streamTransceiver = pipeStreamTransceiver;
                pipeStreamTransceiver.OnPipeStreamOpen += OnPipeStreamOpen;
            }
        }

        private void OnPipeStreamOpen(PipeCommunication pipeCommunication)
        {
            Log.Debug("ImpersonateStreamOpen");
            // Unsubscribing from the old pipe stops its later disconnect from clearing the new
            // connection.
            if (_pipeCommunication != null)
            {
                // remove handler on old pipe
                _pipeCommunication.OnDisconnected -= PipeCommunicationOnDisconnected;
            }

            _pipeCommunication = pipeCommunication;
            _pipeCommunication.OnDisconnected += PipeCommunicationOnDisconnected;
            Log.Info("Renew claims token in user context");
            // Marks the claims token out of date so it is renewed over the new user connection.
            _tokenProvider.ClaimsTokenValidity = TokenValidity.OutOfDate;
        }

        private void PipeCommunicationOnDisconnected()
        {
            Log.Debug("Pipe stream disconnected");
            _pipeCommunication = null;
        }

        private void Impersonate(ImpersonateScope scope)
        {
            try
            {
                // A local copy keeps a disconnect that clears the field between the check and the
                // call from causing a null dereference.
                var pipeCommunication = _pipeCommunication;
                if (pipeCommunication != null)
                {
                    pipeCommunication.Impersonate(scope);
                }
                else
                {
                    Log.Debug("No pipe communication exists for impersonation.");
                }
            }
            catch (InvalidOperationException e)
            {
                Log.Error("Tried accessing closed pipe '" + e.Message + "'");
            }
        }
    }
}
