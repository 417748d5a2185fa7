using Shared.Debug;

namespace Shared.Extensions;

public static class DnsSuffixExtensions
{
    /// <summary>
    /// True when one of the suffixes equals the trusted suffix (case and a trailing dot ignored).
    /// An empty trusted suffix matches nothing.
    /// </summary>
    public static bool ContainsMatchingDnsSuffix(this IEnumerable<string>? suffixes, string? trustedSuffix, bool logWhatYouFind)
    {
        if (string.IsNullOrWhiteSpace(trustedSuffix) || suffixes == null)
            return false;

        var trusted = trustedSuffix.Trim().TrimEnd('.');
        foreach (var suffix in suffixes)
        {
            if (logWhatYouFind)
                Log.Debug($"Found DNS suffix '{suffix}'.");

            if (string.Equals(suffix?.Trim().TrimEnd('.'), trusted, StringComparison.OrdinalIgnoreCase))
            {
                if (logWhatYouFind)
                    Log.Info($"DNS suffix '{suffix}' matches the trusted suffix '{trustedSuffix}'.");
                return true;
            }
        }

        return false;
    }
}
