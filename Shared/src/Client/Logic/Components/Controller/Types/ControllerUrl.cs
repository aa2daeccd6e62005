using System;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public class ControllerUrl
    {
        public ControllerUrl(Uri url)
        {
            Url = url;
        }

        public Uri Url { get; }

        public override string ToString()
        {
            return Url.ToString();
        }
    }
}
