using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class AsyncRequestResult<T>
    {
        public AsyncRequestResult(T result, Exception exception)
        {
            Result = result;
            Exception = exception;
        }

        public T Result { get; }
        public Exception Exception { get; }
    }
}
