using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// A second-factor prompt (at sign-in or in a session): the secret to set up, the challenge's text,
/// whether a push or a security key answers it, and how far that got.
/// </summary>
public class OtpModelContract
{
    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("secret")]
    public string? Secret { get; set; }

    [JsonPropertyName("barcode")]
    public string? Barcode { get; set; }

    [JsonPropertyName("otpAuthUrl")]
    public string? OtpAuthUrl { get; set; }

    [JsonPropertyName("inputType")]
    public string? InputType { get; set; }

    [JsonPropertyName("push")]
    public bool Push { get; set; }

    [JsonPropertyName("waitingPush")]
    public bool WaitingPush { get; set; }

    [JsonPropertyName("fido2")]
    public bool Fido2 { get; set; }

    [JsonPropertyName("fido2PinRequired")]
    public bool Fido2PinRequired { get; set; }

    /// <summary>
    /// Null for a prompt of another kind.
    /// </summary>
    public static OtpModelContract? From(object action) => action switch
    {
        OnBoardingOtpAction otp => new OtpModelContract
        {
            Message = otp.Message, Secret = otp.Secret, Barcode = otp.Barcode, OtpAuthUrl = otp.OtpAuthUrl,
            InputType = otp.InputType, Push = otp.Push, WaitingPush = otp.WaitingPush, Fido2 = otp.FIDO2,
            Fido2PinRequired = otp.FIDO2PinRequired
        },
        OtpAction otp => new OtpModelContract
        {
            Message = otp.ChallengeMessage, Secret = (otp.Seed as SecretOtp)?.Secret,
            Barcode = (otp.Seed as SecretOtp)?.Barcode,
            OtpAuthUrl = (otp.Seed as SecretOtp)?.OtpAuthUrl,
            InputType = otp.Seed?.InputType, Push = otp.Push, WaitingPush = otp.WaitingPush, Fido2 = otp.FIDO2,
            Fido2PinRequired = otp.FIDO2PinRequired
        },
        _ => null
    };
}
