using System.Text.Json.Serialization;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Sign-in request. One class for every provider kind: each fills the fields it uses, the others
/// stay null and are not sent.
/// </summary>
public class LoginContract
{
    public string ProviderName { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Username { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Password { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SamlResponse { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SignedData? SignedData { get; set; }

    public DeviceInfo DeviceInfo { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OnBoardingCookie { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public OnBoardingOtp? Otp { get; set; }
}
