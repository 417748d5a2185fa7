using Shared.Client.Logic.Provider.Contracts;

namespace Shared.Client.Url;

public static class UrlFormatter
{
    /// <summary>
    /// Parses a profile link into the controller URL and its settings (CA fingerprint, identity
    /// provider, profile name, SPA). Throws UrlException when the link is invalid or its collective
    /// is controlled by an administrator.
    /// </summary>
    public static Uri ValidateControllerUrl(string url, IEnumerable<string> collectivesControlledByAdmin,
        out UrlConfigContract config) =>
        throw new NotImplementedException("[profiles]");
}
