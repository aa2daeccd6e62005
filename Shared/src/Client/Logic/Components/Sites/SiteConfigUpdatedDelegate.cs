using System.Collections.Generic;

using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Sites
{
    public delegate void SiteConfigUpdatedDelegate(List<SiteInfo> sites);
}
