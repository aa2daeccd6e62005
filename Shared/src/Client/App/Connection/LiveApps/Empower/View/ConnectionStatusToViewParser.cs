/*
 * Turns a ConnectionStatus into the ModelViewType the UI shows. Most statuses map one-to-one, and
 * the idle state is split by whether setup has been created.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Logic.Profile;

namespace Shared.Client.App.Connection.LiveApps.Empower.View {
	public static class ConnectionStatusToViewParser {
		public static ModelViewType Parse(ConnectionStatus connectionStatus, Setup setup, IViewAction viewAction) {
			switch (connectionStatus) {
				case ConnectionStatus.Idle:
					// Only the Idle case reads setup: Created false gives Setup, and true gives
					// Login.
					return setup.Created ? ModelViewType.Login : ModelViewType.Setup;
				case ConnectionStatus.Connecting:
					return ModelViewType.Connecting;
				case ConnectionStatus.Connected:
					return ModelViewType.Connected;
				case ConnectionStatus.PartiallyConnected:
					return ModelViewType.PartiallyConnected;
				case ConnectionStatus.NoneConnected:
					return ModelViewType.NoneConnected;
				case ConnectionStatus.Disconnecting:
					return ModelViewType.Disconnecting;
				default:
					// Any status not listed above falls back to the Login view.
					return ModelViewType.Login;
			}
		}
	}
}
