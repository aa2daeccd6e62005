namespace Shared.Client.Logic
{
    public enum LogicStatus
    {
        Idle,
        Working
    }
}
