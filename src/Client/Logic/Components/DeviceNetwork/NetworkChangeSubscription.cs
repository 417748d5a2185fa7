/*
 * Attaches a callback to the OS network address change event and detaches it on Dispose. If either
 * step throws NetworkInformationException, it logs a warning instead of throwing.
 */
using Shared.Debug;
using Shared.Extensions;
using System.Net.NetworkInformation;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public interface INetworkChangeSubscription : IDisposable { }

public class NetworkChangeSubscription : INetworkChangeSubscription
{
    /// <summary>
    /// Kept so that Dispose removes the same delegate instance that was added.
    /// </summary>
    private readonly NetworkAddressChangedEventHandler _handler;
    private readonly bool _subscribed;

    public NetworkChangeSubscription(Action onChangeReset)
    {
        _handler = (_, _) => { onChangeReset?.Invoke(); };

        try
        {
            NetworkChange.NetworkAddressChanged += _handler;
            _subscribed = true;
        }
        catch (NetworkInformationException e)
        {
            Log.Warn($"Failed to add network address change listener: {e.GetMessage()}");
        }
    }

    public void Dispose()
    {
        // If adding failed, there is nothing to remove.
        if (!_subscribed) return;

        try
        {
            NetworkChange.NetworkAddressChanged -= _handler;
        }
        catch (NetworkInformationException e)
        {
            Log.Warn($"Failed to remove network address change listener: {e.GetMessage()}");
        }
    }
}
