using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public interface IControlChannelRemedyEvents
    {
        void HandleDisplayMessage(RemedyDisplayMessage displayMessage);
        void HandleOtp(RemedyOtp otp);
        void HandleEnterPassword(RemedyEnterPassword enterPassword);
        void HandleReason(RemedyReason reason);
        void HandleTokenRenewal(TokenRenewal tokenRenewal);
        void HandleTokenRevocation(TokenRevocation tokenRevocation);
        void HandleSessionRemoved(SessionRemoved reason);
        void HandleAppUpdate(AppsContract appsContract);
    }
}
