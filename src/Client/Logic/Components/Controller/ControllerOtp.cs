namespace Shared.Client.Logic.Components.Controller;

using Shared.Client.Resources;

/// <summary>
/// User text for a failed OTP, push or security-key check.
/// </summary>
public static class ControllerOtp
{
    /// <summary>
    /// invalidInput: the controller rejected what the user gave (wrong code, refused push, wrong
    /// key) rather than failing itself.
    /// </summary>
    public static string GetOtpErrorMessage(bool push, bool fido2, bool invalidInput)
    {
        if (!invalidInput)
        {
            return DisplayMessages.InternalError;
        }

        return fido2 ? DisplayMessages.FIDO2IncorrectKeyError : DisplayMessages.LoginFailed;
    }
}
