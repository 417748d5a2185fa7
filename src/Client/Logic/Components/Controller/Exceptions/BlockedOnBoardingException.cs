using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// The controller blocked on-boarding for this user.
/// </summary>
public class BlockedOnBoardingException : ErrorMessageException
{
    public BlockedOnBoardingException(string message, string? username) : base(message)
    {
        Username = username;
    }

    public string? Username { get; }
}
