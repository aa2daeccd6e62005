using System;
using System.Runtime.ExceptionServices;

using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel
{
    /**
     * Collects the result of one asynchronous control-channel request for the polling gateway logic.
     **/
    public class ControlChannelRequestHandler : IControlChannelRequestHandler
    {
        private readonly string _debugName;
        private volatile AsyncRequestResult<bool> _result;

        public ControlChannelRequestHandler(string debugName)
        {
            _debugName = debugName;
        }

        public Action<AsyncRequestResult<bool>, string> CreateRequest()
        {
            return (result, requesterName) =>
            {
                if (result.Exception != null)
                {
                    Log.Debug(_debugName.CreateCallerLog($"{requesterName} request failed: '{result.Exception.Message}'."));
                }
                else
                {
                    Log.Debug(_debugName.CreateCallerLog($"{requesterName} request answered '{result.Result}'."));
                }

                _result = result;
            };
        }

        public bool ResultCollected()
        {
            return _result != null;
        }

        /// <summary>
        /// The answer of the gateway; throws the exception the request failed with.
        /// </summary>
        public bool GetResult()
        {
            var result = _result;
            if (result?.Exception != null)
            {
                ExceptionDispatchInfo.Capture(result.Exception).Throw();
            }

            return result != null && result.Result;
        }
    }
}
