/*
 * Pairs a controller URL with an optional SPA configuration. Its string form is just the URL,
 * which is what log messages print.
 */
using System;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public class ControllerUrl
    {
        public readonly Uri Url;
        public readonly SpaConfig Spa;
        public ControllerUrl(Uri url, SpaConfig spa = null)
        {
            Url = url;
            Spa = spa;
        }

        public override string ToString()
        {
            return Url.ToString();
        }
    }
}
