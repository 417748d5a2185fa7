namespace Shared.Client.Logic.Components.Controller;

using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Cryptography;

/// <summary>
/// Names the secure-storage key of an on-boarding cookie: a prefix derived from the controller
/// CA, then the user and the device. A CA rollover renames the prefix.
/// </summary>
public static class ControllerOnBoarding
{
    /// <summary>
    /// Null when the CA or the provider's username is unknown.
    /// </summary>
    public static string? DistinguishedOnBoardingCookieKey(string caCertificate, IdentityProvider provider, DeviceInfo deviceInfo) =>
        DistinguishedOnBoardingCookieKey(caCertificate, provider?.Username, deviceInfo);

    /// <summary>
    /// Null when the CA or the username is unknown.
    /// </summary>
    public static string? DistinguishedOnBoardingCookieKey(string caCertificate, string? username, DeviceInfo deviceInfo)
    {
        if (string.IsNullOrEmpty(caCertificate) || string.IsNullOrEmpty(username))
        {
            return null;
        }

        return $"{GetOnBoardingPrefix(caCertificate)}{username}:{deviceInfo?.DeviceId}";
    }

    public static string GetOnBoardingPrefix(string caCertificate) => $"onboarding:{caCertificate.GetSha256ThumbprintLower()}:";
}
