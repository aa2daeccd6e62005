namespace Shared.Client.Logic.Components.Gateway.Types
{
    public enum ProcessResult
    {
        Success,
        Continue,
        Aborted,
        Failed
    }
}
