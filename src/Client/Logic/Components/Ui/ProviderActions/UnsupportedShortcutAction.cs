namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Tells the user that this platform cannot open the shortcut of the named app.
/// </summary>
public class UnsupportedShortcutAction : UserAction
{
    public UnsupportedShortcutAction(string source) : base(Guid.NewGuid().ToString(), source)
    {
    }

    public override string Type => "unsupportedShortcut";
}
