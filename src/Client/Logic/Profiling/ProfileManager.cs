/*
 * Holds a list of profiles and treats the first as selected; with an empty list, SelectedProfile
 * throws.
 */
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic.Profiling
{
    public class ProfileManager
    {
        readonly List<Profile> _profiles;
        public Profile SelectedProfile => _profiles.First();

        public ProfileManager(List<Profile> profiles)
        {
            _profiles = profiles;
        }
    }
}
