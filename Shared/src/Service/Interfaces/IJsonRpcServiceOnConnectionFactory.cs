namespace Shared.Service.Interfaces
{
    public interface IJsonRpcServiceOnConnectionFactory
    {
        /// <summary>
        /// The JSON-RPC target object for a new connection.
        /// </summary>
        object CreateService();
    }
}
