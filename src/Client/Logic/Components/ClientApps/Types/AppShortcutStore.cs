namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// The app shortcuts shown in the UI and written into the log package.
/// </summary>
public class AppShortcutStore
{
    public List<ClientApp> Apps { get; } = new();

    public void Clear() => Apps.Clear();
}
