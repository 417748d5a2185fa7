/*
 * Holds an override source IP and notifies subscribers only when the stored value actually
 * changes.
 */
using System;

namespace Shared.Client.Logic.Provider
{
    public class OverrideSrcIpProvider
    {
        public event Action OnOverrideSrcUpdated;

        private string _overrideSrcIp;

        public string OverrideSrcIp
        {
            get => _overrideSrcIp;
            set
            {
                var old = _overrideSrcIp;
                _overrideSrcIp = value;
                // Uses string equality, so assigning the same value twice raises only one event.
                if (_overrideSrcIp != old)
                {
                    OnOverrideSrcUpdated?.Invoke();
                }
            }
        }
    }
}
