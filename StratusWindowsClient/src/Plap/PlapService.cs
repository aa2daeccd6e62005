using Shared.Client.App.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service;
using Shared.Service.Interfaces;
using System;
using Stratus.WindowsClient.Plap.Factory;
using Stratus.WindowsClient.Plap.RpcService.Interfaces;

namespace Stratus.WindowsClient.Plap
{
    class PlapService : ISystemService
    {
        private readonly ServiceListener _plapListener;

        private readonly PlapApp _application;

        public PlapService(ActionCenter actionCenter, IConfiguratorManager configuratorManager, IServiceServerCommunicationFactory communicationServerFactory, LogicFactory logicFactory, IPlapSessionConsumer plapSessionConsumer)
        {
            _application = new PlapApp(logicFactory);
            _plapListener = new ServiceListener(communicationServerFactory,
                new PlapJsonRpcServiceFactory(actionCenter, configuratorManager, plapSessionConsumer));
        }

        public void Dispose()
        {
            _plapListener?.Dispose();
            _application?.Dispose();
        }

        public void StartService(bool blocking = false)
        {
            // Log any unhandled exceptions
            AppDomain.CurrentDomain.UnhandledException += (sender,
                args) =>
            {
                var exception = (Exception)args.ExceptionObject;
                Log.Fatal(LogExtensions.CreateCallerLog("SSO service", $"Unhandled exception '{exception}'"));
            };

            _plapListener.Start();

            _application.Run(blocking);
        }
    }
}
