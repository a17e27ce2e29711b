/*
 * Holds the latest app list pushed for one source, plus a SourceChanged flag that tells the
 * synchronizer whether there is anything new to read. Setting the list, clearing it, or changing
 * IsOnline raises the flag; ConsumeClientApps lowers it and returns the list.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps
{
    public class ClientAppSource : IClientAppSourceProvider
    {
        public string Id { get; }
        public bool SourceChanged { get; private set; }
        public bool IsOnline
        {
            get => _isOnline;
            set
            {
                // Only a real change of the online state marks the source as changed; writing the
                // same value again does not.
                if (_isOnline != value)
                {
                    SourceChanged = true;
                }

                _isOnline = value;
            }
        }

        private bool _isOnline;
        private readonly object _sourceChangeLock = new object();

        private List<ClientApp> _clientApps;
        public List<ClientApp> ClientApps
        {
            set
            {
                lock (_sourceChangeLock)
                {
                    SourceChanged = true;
                    _clientApps = value;
                }
            }
        }

        public ClientAppSource(string id)
        {
            Id = id;
            _clientApps = null;
        }

        public List<ClientApp> ConsumeClientApps()
        {
            lock (_sourceChangeLock)
            {
                SourceChanged = false;
                return _clientApps;
            }
        }

        public void Clear()
        {
            lock (_sourceChangeLock)
            {
                SourceChanged = true;
                // The list is emptied in place, so a reference handed out earlier empties as well;
                // if no list was ever set, only the flag is raised.
                _clientApps?.Clear();
            }
        }
        
    }
}
