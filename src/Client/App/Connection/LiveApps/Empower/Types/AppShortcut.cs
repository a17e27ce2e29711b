/*
 * Converts stored client apps, grouped by key in a concurrent dictionary, into per-key lists of UI
 * shortcut records. FromClientApps walks each dictionary entry and maps its apps through
 * FromClientApp, which copies id, display name and color and works out availability for each app.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Types
{
    public struct AppShortcut
    {
        public string Id;
        public string Name;
        public int IconColor;
        public bool IsAvailable;

        public static AppShortcutStore FromClientApps(
            ConcurrentDictionary<string, IEnumerable<StoredClientApp>> sourceClientAppsEnumerable)
        {
            var shortcutStore = new AppShortcutStore();
            foreach (var entry in sourceClientAppsEnumerable)
            {
                shortcutStore.Add(entry.Key, FromClientApp(entry.Value));
            }

            return shortcutStore;
        }

        private static List<AppShortcut> FromClientApp(IEnumerable<StoredClientApp> storedClientApps)
        {
            return storedClientApps
                .Select(app => new AppShortcut
                {
                    Id = app.ClientApp.Id,
                    Name = app.ClientApp.DisplayName,
                    IconColor = app.ClientApp.Data.Color,
                    IsAvailable = IsAppAvailable(app)
                })
                .ToList();
        }

        /// <summary>
        /// An app counts as available only when it is connected and not blocked, so a connected but
        /// blocked app, or an unblocked app that is not connected, is shown as unavailable.
        /// </summary>
        private static bool IsAppAvailable(StoredClientApp storedClientApp)
        {
            return storedClientApp.ClientApp.Status != ClientAppStatus.Blocked && storedClientApp.Connected;
        }
    }
}
