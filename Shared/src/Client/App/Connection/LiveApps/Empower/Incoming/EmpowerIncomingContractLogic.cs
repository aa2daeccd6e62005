using System;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming {
    /// <summary>
    /// Carries out the UI's requests against the action center.
    /// </summary>
    public class EmpowerIncomingContractLogic {
        private readonly IActionCenterConsumer _actionCenter;

        public EmpowerIncomingContractLogic(IActionCenterConsumer actionCenter) {
            _actionCenter = actionCenter;
        }

        public object ContractResponse(ContractLogicBase contractLogic) {
            try {
                return contractLogic.Response(_actionCenter);
            }
            catch (Exception e) {
                Log.Error($"'{contractLogic.GetType().Name}' failed: {e}");
                return new ResultContract { Success = false, Error = e.Message };
            }
        }

        /// <summary>
        /// Signs out; a sign-out the user asked for forgets the stored credentials, quitting keeps them and shuts the client down.
        /// </summary>
        public void Logout(bool quit) {
            Log.Info(quit ? "Logging out and quitting." : "Logging out.");
            _actionCenter.Logout(null, !quit);
            if (quit) _actionCenter.Shutdown();
        }

        public void Disconnect() {
            Log.Info("Disconnecting, keeping the credentials.");
            _actionCenter.Logout(null, false);
        }
    }
}
