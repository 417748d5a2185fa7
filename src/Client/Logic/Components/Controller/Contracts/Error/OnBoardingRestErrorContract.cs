using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// Body of a 412 answer: OtpRequired asks for a one-time password before the request can succeed.
/// </summary>
public class OnBoardingRestErrorContract : RestErrorContract
{
    [JsonPropertyName("otpRequired")] public bool OtpRequired { get; set; }

    [JsonPropertyName("otpMessage")] public string? OtpMessage { get; set; }

    [JsonPropertyName("username")] public string? Username { get; set; }
}
