/*
 * Sends one JSON-RPC request per call to the service and returns the typed reply. Each public
 * method names a remote method and delegates to FetchContract. FetchContract opens a fresh
 * connection from the factory and frames messages as newline-delimited JSON. It waits for the
 * answer under a timeout and disposes the connection before returning, so no connection outlives a
 * single call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Shared.Base.Stream;
using Shared.Communication;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Interfaces;
using Shared.Utility.Json;
using StreamJsonRpc;

namespace WindowsServiceConfigurator
{
    internal class ServiceContext
    {
        private readonly ITextCommunicationFactory _configuratorCommunicationFactory;

        public ServiceContext(ITextCommunicationFactory configuratorCommunicationFactory)
        {
            _configuratorCommunicationFactory = configuratorCommunicationFactory;
        }

        public ConfigurationResponseContract SendConfiguration(ConfigurationContract contract)
        {
            return FetchContract<ConfigurationResponseContract>("send-config", contract);
        }

        public GenericContract RemoveConfig()
        {
            return FetchContract<GenericContract>("remove-config");
        }

        public GenericContract RequestReload()
        {
            return FetchContract<GenericContract>("request-reload");
        }

        public StoredConfigurationContract GetConfig()
        {
            return FetchContract<StoredConfigurationContract>("get-config");
        }

        public StatusContract FetchStatus()
        {
            return FetchContract<StatusContract>("get-status");
        }

        private T FetchContract<T>(string method, object? contract = null)
        {
            try
            {
                Log.Info("Connecting to the headless service.");

                // Closed here before the answer is returned: JsonRpc closes it later on a pool thread, which Mono's exit can leave hanging
                using var communication = _configuratorCommunicationFactory.Create().AsStream("ConfiguratorServiceRpc");

                // The same stream serves as both the writer and the reader of the message handler.
                using var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(communication, communication, new JsonMessageFormatter()));

                // Starts reading from the stream; without it the response would never be received.
                rpc.StartListening();

                Log.Info("Connection succeeded. Sending " + method + " request.");

                // With no contract the request carries no parameters; otherwise the contract's
                // members go out as named parameters.
                var task = contract == null
                    ? rpc.InvokeWithParameterObjectAsync<T>(method)
                    : rpc.InvokeWithParameterObjectAsync<T>(method, contract);

                using var timeout = CommunicationHelper.GetTimeoutTokenSource();
                // Blocks until the reply arrives or the timeout cancels the wait; either failure
                // surfaces from Result wrapped in an AggregateException.
                var response = task.WithCancellation(timeout.Token).Result;

                Log.Info("Response received.");

                if (Log.IsDebugEnabled)
                    Log.Debug($"Returned JSON '{response.ToJson()}'");

                return response;
            }
            catch (AggregateException ex)
            {
                // Unwrapping lets callers, including Main's catch blocks, see the real exception
                // type and message instead of the wrapper.
                Log.Warn($"Unexpected error: '{ex.Message}'");

                // Re-throw inner exception unless it is null
                throw ex.InnerException ?? ex;
            }
        }
    }
}
