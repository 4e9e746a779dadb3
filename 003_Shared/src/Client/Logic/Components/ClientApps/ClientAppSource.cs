/*
 * Holds one source's app list and online flag and reports each change through OnSourceChanged,
 * passing the source's Id. Setting the list, or switching IsOnline to a new value, marks the
 * source as changed; ConsumeClientApps clears that mark and hands out the list. A lock serializes
 * setting, consuming and clearing the list, but not IsOnline.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps
{
    public class ClientAppSource : IClientAppSourceProvider
    {
        private bool _sourceChanged;
        private bool _isOnline;
        private List<ClientApp>? _clientApps;
        public event Action<string>? OnSourceChanged;
        private readonly object _sourceChangeLock;

        public ClientAppSource(string id)
        {
            Id = id;
            _sourceChangeLock = new object();
        }

        public string Id { get; }

        /// <summary>
        /// Every assignment fires OnSourceChanged, including the reset to false in
        /// ConsumeClientApps. When the list is set or consumed, the event is raised while the lock
        /// is held.
        /// </summary>
        public bool SourceChanged
        {
            get => _sourceChanged;
            private set
            {
                _sourceChanged = value;
                OnSourceChanged?.Invoke(Id);
            }
        }

        public bool IsOnline
        {
            get => _isOnline;
            // Only a real transition marks the source as changed. Setting the same value again
            // fires no event.
            set
            {
                if (_isOnline != value)
                {
                    SourceChanged = true;
                }
                _isOnline = value;
            }
        }

        /// <summary>
        /// The setter is write-only and stores the caller's list reference.
        /// </summary>
        public List<ClientApp>? ClientApps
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

        /// <summary>
        /// Returns the stored list itself, not a copy, and leaves it in place, so a second call
        /// returns the same list.
        /// </summary>
        public List<ClientApp>? ConsumeClientApps()
        {
            lock (_sourceChangeLock)
            {
                SourceChanged = false;
                return _clientApps;
            }
        }

        /// <summary>
        /// Empties the stored list in place, which also empties any list a caller got from
        /// ConsumeClientApps. It does not mark the source as changed.
        /// </summary>
        public void Clear()
        {
            lock (_sourceChangeLock)
            {
                _clientApps?.Clear();
            }
        }
    }
}
