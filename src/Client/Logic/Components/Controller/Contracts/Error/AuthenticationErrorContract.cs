using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// Body of a rejected on-boarding sign-in (401).
/// </summary>
public class AuthenticationErrorContract : RestErrorContract
{
    [JsonPropertyName("onBoarding")] public OnBoardingContract? OnBoarding { get; set; }

    [JsonPropertyName("expiredLocalUser")] public string? ExpiredLocalUser { get; set; }
}
