using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Tells the user that the password expires at Expires.
/// </summary>
public class PasswordWarningConsumable : IConsumable
{
    public PasswordWarningConsumable(string message, DateTimeOffset expires)
    {
        Message = message;
        Expires = expires;
    }

    public string Message { get; }

    public DateTimeOffset Expires { get; }
}
