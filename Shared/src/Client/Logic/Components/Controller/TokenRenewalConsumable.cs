using System;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Asks the user to authenticate again; <see cref="Renew"/> is called once the new input is there.
    /// </summary>
    public class TokenRenewalConsumable : IConsumable
    {
        public TokenRenewalConsumable(Action renew)
        {
            Renew = renew;
        }

        public Action Renew { get; }
    }
}
