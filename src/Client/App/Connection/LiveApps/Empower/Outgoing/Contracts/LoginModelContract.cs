using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The pending sign-in prompt.
/// </summary>
public class LoginModelContract
{
    /// <summary>
    /// The kind of sign-in: credentialsLogin, externalLogin, certificateLogin, onBoardingOtp...
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("authenticating")]
    public bool Authenticating { get; set; }

    [JsonPropertyName("autoLoginOngoing")]
    public bool AutoLoginOngoing { get; set; }

    [JsonPropertyName("rememberMe")]
    public bool RememberMe { get; set; }

    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; set; }

    [JsonPropertyName("errorCode")]
    public int ErrorCode { get; set; }

    /// <summary>
    /// Certificate sign-in: the thumbprints to choose from, and whether the PIN is asked for.
    /// </summary>
    [JsonPropertyName("certificates")]
    public List<string>? Certificates { get; set; }

    [JsonPropertyName("showPinUi")]
    public bool ShowPinUi { get; set; }

    [JsonPropertyName("otp")]
    public OtpModelContract? Otp { get; set; }
}
