using System;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Interfaces;

namespace Shared.Client.App
{
    /// <summary>
    /// The headless service: the business logic plus the configurator's JSON-RPC service.
    /// </summary>
    public class ServiceApp : ApplicationContext, ISystemService, IJsonRpcServiceOnConnectionFactory
    {
        private readonly ServiceListener _configuratorListener;
        private readonly ConfigureParser _configureParser;
        private readonly ServiceConfigHandler _serviceConfigHandler;

        public ServiceApp(ActionCenter actionCenter, IServiceServerCommunicationFactory serverFactory,
            IConfiguratorManager configuratorManager, IPlatformTools platformTools, LogicFactory logicFactory)
            : base(logicFactory, false, false)
        {
            _serviceConfigHandler = new ServiceConfigHandler(actionCenter, configuratorManager, platformTools);
            _configureParser = new ConfigureParser(configuratorManager, actionCenter.AppSettings.Setup);
            _configuratorListener = new ServiceListener(serverFactory, this);
        }

        public object CreateService()
        {
            return new ConfiguratorJsonRpcService(_configureParser, _serviceConfigHandler);
        }

        public void StartService(bool blocking = false)
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                var exception = (Exception) args.ExceptionObject;
                Log.Fatal("Headless service".CreateCallerLog($"Unhandled exception '{exception}'"));
            };

            _configuratorListener.Start();
            StartBusinessLogic();

            if (blocking)
            {
                WaitForBusinessLogicThread();
            }
        }

        public override void Dispose()
        {
            _configuratorListener.Dispose();
            base.Dispose();
        }
    }
}
