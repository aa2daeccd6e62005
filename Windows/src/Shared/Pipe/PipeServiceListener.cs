/*
 * Listens on a named pipe for app connections. Each accepted byte connection is wrapped in a
 * line-based message layer and passed to LiveAppHandler, and a pipe connection is also announced
 * through OnPipeStreamOpen. The pipe server is created stopped, so nothing is accepted until Start
 * is called.
 */
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Service;
using Shared.Service.Interfaces;
using Windows.Shared.Pipe.Interfaces;

namespace Windows.Shared.Pipe
{
    public class PipeServiceListener : IServiceListener, IPipeStreamTransceiver
    {
        public event PipeStreamOpenDelegate OnPipeStreamOpen;

        private readonly ICommunicationServer _pipeServer;
        private readonly LiveAppHandler _liveAppHandler;

        public PipeServiceListener(IActionCenterConsumer actionCenter, string pipeServerName, bool quitOnConnectionLost, string debugName,
            bool useLimitedRpc, string allowedUser = null)
        {
            _liveAppHandler = new LiveAppHandler(actionCenter, quitOnConnectionLost, useLimitedRpc);
            // Allow user rights when sending pipe functions
            _pipeServer = new PipeServerFactory(pipeServerName, PipeServerFactory.UserAccessRule, debugName, allowedUser).Create(false);
            _pipeServer.OnConnectionOpen += Listener_OnConnectionOpen;
        }

        private void Listener_OnConnectionOpen(ICommunication octetCommunication)
        {
            var communication = new TextLineStreamToMessageCommunication(octetCommunication);

            var liveApp = _liveAppHandler.CreateLiveApp(communication);
            // When no live app is created, the raw connection is closed, which disconnects the
            // client and lets the pipe server accept another one.
            if (liveApp == null)
            {
                octetCommunication.Dispose();
                return;
            }

            if (octetCommunication is PipeCommunication pipeCommunication)
            {
                OnPipeStreamOpen?.Invoke(pipeCommunication);
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public void Dispose(bool killConnections)
        {
            // The pipe server is stopped first so that no new connections arrive while the live
            // apps are disposed.
            _pipeServer.Dispose();
            _liveAppHandler.Dispose(killConnections);
        }

        public void Start()
        {
            _pipeServer.Start();
        }
    }
}
