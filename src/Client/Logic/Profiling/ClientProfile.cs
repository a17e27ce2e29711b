/*
 * Holds a client's display name, controller URL and chosen identity provider, and answers which of
 * these are filled in. A profile counts as created only when the controller URL, a selected
 * provider and a non-empty display name are all present. CreateFromDefault copies the name, URL
 * and selected provider from a settings manager and leaves Providers unset.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using System;
using System.Collections.Generic;

namespace Shared.Client.Logic.Profiling
{
    public class ClientProfile
    {

        public bool Created => ProfileCreated();

        public string DisplayName { get; set; }

        public Uri ControllerUrl { get; set; }

        public IdentityProvider SelectedProvider { get; set; }

        public List<IdentityProvider> Providers { get; set; }


        public bool ConfigExists()
        {
            return ControllerUrl!= null && SelectedProvider != null;
        }

        public bool CompleteProfileExists()
        {
            return DisplayNameExists() && ConfigExists();
        }

        private bool ProfileCreated()
        {
            return ConfigExists() && !String.IsNullOrEmpty(DisplayName);
        }

        public bool DisplayNameExists()
        {
            return !String.IsNullOrEmpty(DisplayName);
        }

        /// <summary>
        /// True when at least one of the two config values is set, so a half-filled config can be
        /// told apart from none at all.
        /// </summary>
        public bool SomeConfigExists()
        {
            return ControllerUrl != null || SelectedProvider != null;
        }

        public static ClientProfile CreateFromDefault(ISettingsManager settingsManager)
        {

            var selectedIdentityProvider = settingsManager.GetSelectedProvider();

            var clientProfile = new ClientProfile() {
                DisplayName = settingsManager.DisplayName,
                ControllerUrl = settingsManager.ControllerUrl,
                SelectedProvider = selectedIdentityProvider,
            };
            return clientProfile;
        }

    }
}
