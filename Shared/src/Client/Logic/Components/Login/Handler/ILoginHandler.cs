using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// One step of the sign-in: asks for the answer through a login action and signs in with it.
    /// </summary>
    public interface ILoginHandler
    {
        /// <summary>The controller asks to on-board the device first; the seed is in the login data.</summary>
        bool OnBoardingRequired { get; }

        /// <summary>The user canceled the login action.</summary>
        bool Canceled { get; }

        /// <summary>Shows the login action; with autoLogin it is answered with the stored credentials.</summary>
        void Start(ErrorMessage logoutErrorMessage, bool autoLogin);

        /// <returns>true once signed in</returns>
        bool Process();

        void Dispose();
    }
}
