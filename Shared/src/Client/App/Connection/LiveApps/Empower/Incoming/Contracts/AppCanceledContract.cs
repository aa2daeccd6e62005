namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
    public class AppCanceledContract {
    }
}
