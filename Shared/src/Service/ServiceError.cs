namespace Shared.Service
{
    public class ServiceError<T>
    {
        public T ErrorType { get; }
        public string ErrorMessage { get; }

        public ServiceError(T errorType, string errorMessage)
        {
            ErrorType = errorType;
            ErrorMessage = errorMessage;
        }
    }
}
