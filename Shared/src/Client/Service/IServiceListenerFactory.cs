namespace Shared.Client.Service
{
    public interface IServiceListenerFactory
    {
    }
}
