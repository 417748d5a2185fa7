using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Provider-side state of a signed-in session's prompts: the OTP seeds already initialized for
/// each identity provider, so one is not requested twice.
/// </summary>
public class ProviderHandler
{
    private readonly IdentityProvider? _identityProvider;
    private readonly Dictionary<Guid, IOtpSeed> _otpSeeds = new();

    public ProviderHandler(IdentityProvider? identityProvider)
    {
        _identityProvider = identityProvider;
    }

    public void ClearOtpProcessorCache()
    {
        _otpSeeds.Clear();
    }
}
