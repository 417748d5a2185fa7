using Shared.Client.Logic.Components.ClientApps.Interfaces;

namespace Host;

/// <summary>
/// This machine opens web links through the UI: an http or https URL is raised as a web link and
/// counts as handled; a URL of any other scheme is not a known shortcut.
/// </summary>
public class ShortcutHandler : IShortcutHandler
{
    public event Action<string>? WeblinkActivated;

    public bool HandleUrl(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var url) ||
            (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        WeblinkActivated?.Invoke(uri);
        return true;
    }
}
