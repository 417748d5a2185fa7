using Shared.Client.Logic.Components.ClientApps.Interfaces;

namespace Host;

/// <summary>
/// This machine registers no app shortcuts: no URL is a known shortcut, and no web link is raised.
/// </summary>
public class ShortcutHandler : IShortcutHandler
{
    public event Action<string>? WeblinkActivated;

    public bool HandleUrl(string uri) => false;
}
