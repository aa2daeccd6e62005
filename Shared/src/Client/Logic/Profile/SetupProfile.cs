using System;
using System.Linq;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Profile {
    /// <summary>
    /// A profile link: the controller's URL with the identity provider and the SHA-256 fingerprint of its CA.
    /// </summary>
    public class SetupProfile {
        public SetupProfile(Uri link) {
            var parameters = link.Query.TrimStart('?').Split(new[] {'&'}, StringSplitOptions.RemoveEmptyEntries)
                .Select(parameter => parameter.Split(new[] {'='}, 2))
                .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "");

            if (!parameters.TryGetValue("provider", out var provider) || provider == "") {
                throw new FormatException($"The profile link '{link}' names no identity provider.");
            }

            parameters.TryGetValue("fingerprint", out var fingerprint);
            Link = link;
            ControllerUrl = new ControllerUrl(new Uri(link.GetLeftPart(UriPartial.Authority)));
            IdentityProviderName = provider;
            CaFingerprint = fingerprint;
        }

        public Uri Link { get; }
        public ControllerUrl ControllerUrl { get; }
        public string IdentityProviderName { get; }
        public string CaFingerprint { get; }

        /// <summary>The identity provider found at the controller; null until the setup has run.</summary>
        public IdentityProvider IdentityProvider { get; internal set; }
    }
}
