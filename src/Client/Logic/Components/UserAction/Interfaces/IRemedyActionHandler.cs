using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Controller side of the remedies: answers an unmet claim with a second factor or a password.
/// </summary>
public interface IRemedyActionHandler
{
    bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed);

    Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled);

    bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage);

    void UploadLogs(string id, string hostname, string zipPath);
}
