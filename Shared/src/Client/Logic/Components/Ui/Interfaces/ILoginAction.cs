using System.Collections.Generic;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.Interfaces {
    public interface ILoginAction {
        bool Authenticating { get; }
        void SubmitWithLinks(bool gotoSetup, bool configRenewed);
        void ServiceResponse(IConfiguratorManager configurationManager);
        void Cancel();
        List<ErrorMessage> GetErrorMessages();
    }
}
