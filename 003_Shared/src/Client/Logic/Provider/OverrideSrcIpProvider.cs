using System;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// Provide the possibility to provide an arbitrary SRC IP that will be used for perimeter VPNs
    /// Notify when the SRC IP has been changed
    /// </summary>
    public class OverrideSrcIpProvider
    {
        private string? _overrideSrcIp;
        public event Action OnOverrideSrcUpdated;

        public string? OverrideSrcIp
        {
            get => _overrideSrcIp;
            set
            {
                // The event fires only when the value actually differs, including changes to or
                // from null.
                var prevOverrideSrcIp = _overrideSrcIp;
                _overrideSrcIp = value;
                if (_overrideSrcIp != prevOverrideSrcIp)
                {
                    OnOverrideSrcUpdated?.Invoke();
                }
            }
        }
    }
}
