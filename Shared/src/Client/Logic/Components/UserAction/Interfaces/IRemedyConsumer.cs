namespace Shared.Client.Logic.Components.UserAction.Interfaces {
    /// <summary>Takes the remedies gateways ask for (RemedyDisplayMessage, RemedyOtp, RemedyReason, RemedyEnterPassword).</summary>
    public interface IRemedyConsumer {
        void Consume(IConsumable remedy);
    }
}
