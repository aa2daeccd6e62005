/*
 * Handles the update call received over JSON-RPC: the JSON contract is converted to
 * UpdateContract, its Path is passed to the installer, and the installer's result is returned to
 * the caller.
 */
using Newtonsoft.Json.Linq;
using Shared.Debug;
using Shared.Utility.Json;
using Stratus.WindowsClient.Updater.Contracts;

namespace Windows.Updater.Service
{
    public class ClientJsonRpcService
    {
        private readonly Installer _installer;

        public ClientJsonRpcService(Installer installer)
        {
            _installer = installer;
        }

        public bool update(JToken updateContract)
        {
            Log.Debug($"Received update request with contract: '{Serializer.ToJson(updateContract)}'");
            var update = updateContract.ToObject<UpdateContract>();
            return _installer.RunFromPath(update.Path);
        }
    }
}
