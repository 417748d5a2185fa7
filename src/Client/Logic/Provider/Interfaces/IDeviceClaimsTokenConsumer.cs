using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Source of the device claims token the gateways receive; DeviceClaimsUpdated announces a new
    /// one.
    /// </summary>
    public interface IDeviceClaimsTokenConsumer
    {
        event DeviceClaimsUpdatedDelegate DeviceClaimsUpdated;

        DeviceClaimsToken? DeviceClaimsToken { get; }
    }
}
