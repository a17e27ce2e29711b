/*
 * Groups app shortcuts by site id and serves them as a single list sorted by name.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Types;

namespace Shared.Client.Logic.Components.ClientApps.Types
{
    public class AppShortcutStore
    {
        private Dictionary<string, List<AppShortcut>> SiteAppShortcuts { get; set; }

        public AppShortcutStore()
        {
            SiteAppShortcuts = new Dictionary<string, List<AppShortcut>>();
        }

        public IEnumerable<AppShortcut> GetShortcuts()
        {
            var combined = new List<AppShortcut>();
            foreach (var shortcuts in SiteAppShortcuts.Values)
            {
                combined.AddRange(shortcuts);
            }

            // Sorting uses the default string comparison on Name across all sites, so shortcuts
            // from different sites interleave.
            return combined.OrderBy(shortcut => shortcut.Name);
        }

        public void Add(string id, List<AppShortcut> shortcuts)
        {
            // Adding an existing id replaces its list instead of throwing, as Dictionary.Add
            // would.
            if (SiteAppShortcuts.ContainsKey(id))
            {
                SiteAppShortcuts.Remove(id);
            }
            SiteAppShortcuts.Add(id, shortcuts);
        }

        public void Clear()
        {
            SiteAppShortcuts.Clear();
        }

        public void Merge(AppShortcutStore newStore)
        {
            foreach (var site in newStore.SiteAppShortcuts)
            {
                var id = site.Key;
                // Existing ids keep their lists; only sites missing here are taken over, and their
                // list objects are shared with newStore, not copied.
                if (SiteAppShortcuts.ContainsKey(id)) continue;
                
                Add(id, site.Value);
            }
        }
    }
}
