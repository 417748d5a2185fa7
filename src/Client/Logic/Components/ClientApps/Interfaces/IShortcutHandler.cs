namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

/// <summary>
/// The platform's opener of app shortcuts and web links.
/// </summary>
public interface IShortcutHandler
{
    /// <summary>
    /// A web link the platform wants the UI to open.
    /// </summary>
    event Action<string>? WeblinkActivated;

    /// <summary>
    /// True when the URL was a known shortcut and was opened.
    /// </summary>
    bool HandleUrl(string uri);
}
