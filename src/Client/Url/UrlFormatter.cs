using System.Web;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Resources;

namespace Shared.Client.Url;

public static class UrlFormatter
{
    /// <summary>
    /// Parses a profile link into the controller URL and its settings (CA fingerprint, identity
    /// provider, profile name, SPA). Throws UrlException when the link is invalid or its collective
    /// is controlled by an administrator.
    /// A link is https://host[:port]/?caFingerprint=..&amp;identityProviderName=..[&amp;nextCaFingerprint=..]
    /// [&amp;profileName=..][&amp;spa=..]; a fingerprint is the hex SHA-256 of the controller's CA.
    /// </summary>
    public static Uri ValidateControllerUrl(string url, IEnumerable<string> collectivesControlledByAdmin,
        out UrlConfigContract config)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
            string.IsNullOrEmpty(uri.Host))
        {
            throw new UrlException("The profile link is not an https URL.", DisplayMessages.InvalidControllerUrl);
        }

        var query = HttpUtility.ParseQueryString(uri.Query);
        config = new UrlConfigContract
        {
            CaFingerprint = NullIfEmpty(query["caFingerprint"])?.ToLowerInvariant(),
            NextCaFingerprint = NullIfEmpty(query["nextCaFingerprint"])?.ToLowerInvariant(),
            IdentityProviderName = NullIfEmpty(query["identityProviderName"]),
            ProfileName = NullIfEmpty(query["profileName"]),
            Spa = NullIfEmpty(query["spa"])
        };

        if (config.IdentityProviderName == null)
        {
            throw new UrlException($"'{uri.Host}' link names no identity provider.", DisplayMessages.InvalidControllerUrl);
        }

        if (!IsFingerprint(config.CaFingerprint) || !IsFingerprint(config.NextCaFingerprint))
        {
            throw new UrlException($"'{uri.Host}' link has a malformed CA fingerprint.", DisplayMessages.InvalidControllerUrl);
        }

        if (config.CaFingerprint != null &&
            collectivesControlledByAdmin.Contains(config.CaFingerprint, StringComparer.OrdinalIgnoreCase))
        {
            throw new UrlException($"The profiles of '{uri.Host}' are controlled by its administrator.",
                DisplayMessages.ProfilesControlledByAdmin);
        }

        return new UriBuilder(Uri.UriSchemeHttps, uri.Host, uri.Port).Uri;
    }

    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Absent, or 64 hex digits.
    /// </summary>
    private static bool IsFingerprint(string? value) => value == null || (value.Length == 64 && value.All(Uri.IsHexDigit));
}
