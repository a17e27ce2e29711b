/*
 * Builds a Profile from stored settings: the controller URL with the SPA config parsed from secure
 * storage, the stored selected provider's name and the default remember-me flag.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Profiling
{
    public static class ProfileMigration
    {
        public static Profile CreateFromStoredSettings(string profileName, ISettingsManager settingsManager,
            ISecureStorage secureStorage)
        {
            var spaConfig = secureStorage.GetSpaConfig();
            // With no stored SPA config, the parsed config is null and no parsing is attempted.
            var parsedSpaConfig = spaConfig == null ? null : SpaUtil.ParseSpa(spaConfig);

            var controllerUrl = new ControllerUrl(settingsManager.ControllerUrl, parsedSpaConfig);

            // A missing or unreadable stored provider yields a null provider name, since
            // GetSelectedProvider returns null then.
            var profile = new Profile(profileName, controllerUrl, settingsManager.GetSelectedProvider()?.Name, settingsManager.DefaultRememberMe);
            return profile;
        }
    }
}
