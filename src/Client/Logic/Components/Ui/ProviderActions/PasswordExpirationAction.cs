namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Warns that the password expires soon; one at a time, removed when a new claims token has no
/// warning.
/// </summary>
public class PasswordExpirationAction : UserAction
{
    private const string PasswordExpirationId = "password-expiration";

    public PasswordExpirationAction(string message) : base(PasswordExpirationId, message)
    {
    }

    public override string Type => "passwordExpiration";
}
