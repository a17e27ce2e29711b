/*
 * Connection profile: a name, the controller URL paired with its SPA config, the selected identity
 * provider's name and a keep-signed-in flag. Only IdentityProvider can change after construction.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Profiling
{
    public class Profile
    {
        public string ProfileName { get; }
        public ControllerUrl ControllerUrl { get; }
        public string IdentityProvider { get; set; }
        public bool KeepMeSignedIn { get; }

        /// <summary>
        /// Builds the ControllerUrl from a raw Uri and the SPA config, then delegates to the other
        /// constructor.
        /// </summary>
        public Profile(string profileName, System.Uri controllerUrl, SpaConfig spaConfig, string identityProvider, bool keepMeSignedIn) : this(profileName, new ControllerUrl(controllerUrl, spaConfig), identityProvider, keepMeSignedIn)
        {
        }

        public Profile(string profileName, ControllerUrl controllerUrl, string identityProvider, bool keepMeSignedIn)
        {
            ProfileName = profileName;
            ControllerUrl = controllerUrl;
            IdentityProvider = identityProvider;
            KeepMeSignedIn = keepMeSignedIn;
        }
    }
}
