namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Warning that the user's password expires soon.
/// </summary>
public class PasswordWarningContract
{
    public string Message { get; set; }

    public DateTimeOffset Expires { get; set; }
}
