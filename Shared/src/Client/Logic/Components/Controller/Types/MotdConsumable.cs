using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// The message of the day of the authorization, to be shown to the user.
    /// </summary>
    public class MotdConsumable : IConsumable
    {
        public MotdConsumable(string messageOfTheDay)
        {
            MessageOfTheDay = messageOfTheDay;
        }

        public string MessageOfTheDay { get; }

        public bool FullScreen { get; private set; }

        public static IConsumable GetFullScreen(string messageOfTheDay)
        {
            return new MotdConsumable(messageOfTheDay) { FullScreen = true };
        }
    }
}
