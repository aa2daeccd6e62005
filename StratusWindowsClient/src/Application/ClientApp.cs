using Shared.Base.Stream;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Service;
using Shared.Openssl.Server;
using Windows.Shared.Pipe;
using Windows.Shared.Resources;

namespace Stratus.WindowsClient.Application
{
    /// <summary>
    /// Business logic of the per-user client, waiting for its UI's ready; it runs until the UI quits or its connection is lost.
    /// The UI connects over the pipe evsatix.ui.PIPEARGS, or with websocket over loopback TCP on port PIPEARGS.
    /// </summary>
    public class ClientApp : ApplicationContext
    {
        private readonly IServiceListener _pipeListener;
        private readonly TcpSocketListener _socketListener;
        private readonly LiveAppHandler _liveAppHandler;

        public ClientApp(LogicFactory logicFactory, ActionCenter actionCenter, string uiPipeArgs, bool websocket)
            : base(logicFactory, true, false)
        {
            if (!websocket)
            {
                var pipeName = string.Format(ServiceConstants.UiPipeServiceNameFormat, uiPipeArgs);
                _pipeListener = new PipeServiceListenerFactory(pipeName, true, actionCenter, pipeName).CreateServiceListener();
                return;
            }

            _liveAppHandler = new LiveAppHandler(actionCenter, true, false);
            _socketListener = new TcpSocketListener(int.Parse(uiPipeArgs), "uiSocketListener");
            _socketListener.OnConnectionOpen += communication =>
            {
                if (_liveAppHandler.CreateLiveApp(new TextLineStreamToMessageCommunication(communication)) == null)
                {
                    communication.Dispose();
                }
            };
        }

        public void Run()
        {
            _pipeListener?.Start();
            _socketListener?.Start();
            StartBusinessLogic();
            WaitForBusinessLogicThread();
        }

        public override void Dispose()
        {
            _pipeListener?.Dispose();
            _socketListener?.Dispose();
            _liveAppHandler?.Dispose(true);
            base.Dispose();
        }
    }
}
