using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.DeviceClaims;

public class DeviceClaimsHandler : IDeviceClaimsHandler, IDeviceClaimsTokenConsumer
{
    /// <summary>
    /// Raised when the device claims changed and the tokens built on them must be renewed.
    /// </summary>
    public event Action? DeviceClaimsNeedUpdate;

    /// <summary>
    /// Raised with each newly evaluated token.
    /// </summary>
    public event DeviceClaimsUpdatedDelegate? DeviceClaimsUpdated;

    public DeviceClaimsToken? DeviceClaimsToken { get; private set; }

    /// <summary>
    /// With nothing to evaluate there is no token, and the sign-in goes on without one.
    /// </summary>
    public Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract>? onDemandClaims,
        List<DeviceScriptChecksumContract>? deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadScripts)
    {
        if ((onDemandClaims?.Count ?? 0) == 0 && (deviceScriptChecksums?.Count ?? 0) == 0)
        {
            Log.Debug("No device claims to evaluate.");
            return Task.CompletedTask;
        }

        throw new NotImplementedException("[connected]");
    }

    public void CleanUp()
    {
        DeviceClaimsToken = null;
    }
}
