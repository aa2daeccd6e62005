/*
 * Creates pipe service listeners for the PLAP UI pipe and registers each with the untrusted-claims
 * handler. The handler thereby follows pipe connections opened through the newest listener. Every
 * listener uses the same pipe name, quit flag and debug name.
 */
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Service;
using Stratus.WindowsClient.Plap.Configuration;
using Windows.Shared.Pipe;

namespace Stratus.WindowsClient.Plap.Factory
{
    public class PlapPipeServiceListenerFactory : IServiceListenerFactory
    {
        private readonly string _pipeServerName;
        private readonly bool _quitOnConnectionLost;
        private readonly ActionCenter _actionCenter;
        private readonly PlapUntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly string _debugName;

        public PlapPipeServiceListenerFactory(string pipeServerName, bool quitOnConnectionLost, ActionCenter actionCenter, 
                                              PlapUntrustedClaimsHandler untrustedClaimsHandler, string debugName = "plapPipeServiceListener")
        {
            _pipeServerName = pipeServerName;
            _quitOnConnectionLost = quitOnConnectionLost;
            _actionCenter = actionCenter;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _debugName = debugName;
        }

        public IServiceListener CreateServiceListener()
        {
            // Passes a null allowed user.
            return CreateServiceListener(null);
        }

        public IServiceListener CreateServiceListener(string allowedUser)
        {
            // The true argument and allowedUser are passed straight to PipeServiceListener.
            var pipeServiceListener = new PipeServiceListener(_actionCenter, _pipeServerName, _quitOnConnectionLost, _debugName, true, allowedUser);

            // Registration replaces any earlier listener in the handler, so only connections from
            // the latest listener drive impersonation and claims renewal.
            _untrustedClaimsHandler.AddStreamListener(pipeServiceListener);

            return pipeServiceListener;
        }
    }
}
