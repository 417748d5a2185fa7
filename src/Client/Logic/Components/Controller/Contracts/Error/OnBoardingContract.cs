using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// On-boarding part of a rejected sign-in: whether the device may still be on-boarded.
/// </summary>
public class OnBoardingContract
{
    [JsonPropertyName("allowed")] public bool Allowed { get; set; }
}
