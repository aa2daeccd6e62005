using System;
using Shared.Communication;
using Shared.Debug;
using Stratus.WindowsClient.Updater.Contracts;
using StreamJsonRpc;
using Windows.Shared.Pipe;
using Windows.Shared.Resources;

namespace Stratus.WindowsClient.Updater
{
    /// <summary>
    /// Hands an installer to the update service (pipe 'evsatix.updater.service', JSON-RPC 'update').
    /// </summary>
    public static class UpdateServiceClient
    {
        private const int ConnectionTimeout = 10;

        public static bool Update(string installerPath)
        {
            try
            {
                Log.Info($"Requesting update service to install '{installerPath}'");
                var stream = new PipeClientFactory(ServiceConstants.UpdateServicePipeName, ConnectionTimeout).Create().AsStream("UpdateServiceRpc");
                using var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new JsonMessageFormatter()));
                rpc.StartListening();

                using var timeout = CommunicationHelper.GetTimeoutTokenSource();
                var started = rpc.InvokeWithCancellationAsync<bool>("update", new object[] { new UpdateContract { Path = installerPath } }, timeout.Token).Result;

                Log.Info($"Update service {(started ? "started" : "refused")} the installation");
                return started;
            }
            catch (Exception e)
            {
                Log.Error($"Could not request the update from the update service: '{e.GetBaseException().Message}'");
                return false;
            }
        }
    }
}
