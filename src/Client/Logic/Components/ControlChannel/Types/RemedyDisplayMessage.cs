using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// A gateway's message to show to the user. Remedies with the same GroupId are alternatives.
/// </summary>
public class RemedyDisplayMessage : IConsumable
{
    public string Message { get; }
    public string ActionIdentifier { get; }
    public string? GroupId { get; }

    public RemedyDisplayMessage(string message, string actionIdentifier, string? groupId = null)
    {
        Message = message;
        ActionIdentifier = actionIdentifier;
        GroupId = groupId;
    }
}
