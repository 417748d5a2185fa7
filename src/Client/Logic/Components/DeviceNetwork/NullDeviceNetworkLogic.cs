/*
 * No-op implementation: its events are never raised, and Initialize, Process and ResetTimeout fall
 * back to the interface's empty defaults.
 */
namespace Shared.Client.Logic.Components.DeviceNetwork;

public class NullDeviceNetworkLogic : IDeviceNetworkLogic
{
    public event Suspend? OnSuspend;
    public event Resume? OnResume;
    public event IpAddressChange? OnIpAddressChange;

    public NullDeviceNetworkLogic()
    {
    }

    public void Dispose()
    {
    }
}
