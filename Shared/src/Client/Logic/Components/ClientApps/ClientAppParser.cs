namespace Shared.Client.Logic.Components.ClientApps {
    using Shared.Client.Logic.Components.ClientApps.Remedies;
    using Shared.Client.Logic.Components.ClientApps.Types;
    using Shared.Client.Logic.Components.ControlChannel.Contracts;
    using Shared.Debug;
    using System.Collections.Generic;
    using System.Linq;

    public static class ClientAppParser {
        /// <summary>
        /// Parses the apps of a gateway's app update; app ids are made unique across sites.
        /// </summary>
        public static ClientApps ParseSiteApps(string siteName, string siteShortName, AppsContract apps) {
            var clientApps = new List<ClientApp>();

            foreach (var app in apps.Apps ?? new Dictionary<string, AppContract>()) {
                if (string.IsNullOrEmpty(app.Value?.Uri)) {
                    Log.Warn($"Ignoring app '{app.Key}' of site '{siteName}' without URI.");
                    continue;
                }

                var remedies = (app.Value.Remedies ?? new List<ClientAppRemedy>())
                    .Where(remedy => remedy.Params?.ActionIdentifier != null && !RemedyType.GetRemedyType(remedy).Equals(RemedyType.Unknown))
                    .GroupBy(remedy => remedy.Params.ActionIdentifier)
                    .Select(remedy => remedy.First())
                    .ToList();

                clientApps.Add(new ClientApp($"{siteName}/{app.Key}", app.Value.DisplayName ?? app.Key, siteName, siteShortName,
                    new ClientAppData(app.Value.Uri), remedies, app.Value.Blocked));
            }

            Log.Info($"Site '{siteName}' has {clientApps.Count} apps.");
            return new ClientApps(clientApps);
        }
    }
}
