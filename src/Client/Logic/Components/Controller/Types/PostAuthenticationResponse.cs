using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// What a successful authentication leaves for the user: a password-expiry warning, if any.
/// </summary>
public class PostAuthenticationResponse
{
    public PasswordWarningContract? PasswordWarning { get; set; }
}
