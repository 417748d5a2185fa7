using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Setup;
using Shared.Ssl;

namespace Shared.Client.App;

public class AppSettings
{

    public AppSettings(Setup setup)
    {
        // Fixed at construction from the native shim; later changes to multi-user support are not
        // seen.
        IsMultiUser = SslWrapper.shim_mum_enable() == SslWrapper.ShimMumResult.OK;
        Setup = setup;
    }

    /// <summary>
    /// Control auto-starting profile when it has been added.
    /// </summary>
    public bool AutoStart { get; set; }

    /// <summary>
    /// Control auto-redirect to identity providers for auth.
    /// </summary>
    public bool AutoSaml { get; set; }

    public bool KeepCredentials { get; set; }

    public bool PinCaching { get; set; }

    public ClientType ClientType { get; init; }

    public bool IsMultiUser { get; }

    public string? CryptoKey { get; set; }

    /// <summary>
    /// True if the user has acknowledged the one-time first usage intro message.
    /// </summary>
    public bool NoIntroMessage { get; set; }

    public string? BrowserHost { get; set; }

    public Setup Setup { get; }

    public SwitchingProfileInformation? LastProfileSwitch { get; set; }

    public override string ToString()
    {
        // Only AutoStart and ClientType are included, so the crypto key and other settings never
        // reach the log.
        return $"{nameof(AutoStart)}: {AutoStart}, {nameof(ClientType)}: {ClientType}";
    }
}
