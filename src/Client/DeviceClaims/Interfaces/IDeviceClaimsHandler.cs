using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// Evaluates the device claims the controller asks for and holds the resulting token.
/// </summary>
public interface IDeviceClaimsHandler
{
    /// <summary>
    /// Null until claims have been evaluated.
    /// </summary>
    DeviceClaimsToken? DeviceClaimsToken { get; }

    /// <summary>
    /// Either list may be null (no sign-in yet); scripts that are missing or changed are fetched by
    /// name through downloadScripts.
    /// </summary>
    Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract>? onDemandClaims,
        List<DeviceScriptChecksumContract>? deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadScripts);

    void CleanUp();
}
