using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// A gateway asks the user for a one-time password. Remedies with the same GroupId are alternatives.
/// </summary>
public class RemedyOtp : IConsumable
{
    public string Message { get; }
    public RemedyProperties RemedyProperties { get; }
    public string ActionIdentifier { get; }
    public string? GroupId { get; }

    public RemedyOtp(string message, RemedyProperties remedyProperties, string actionIdentifier, string? groupId = null)
    {
        Message = message;
        RemedyProperties = remedyProperties;
        ActionIdentifier = actionIdentifier;
        GroupId = groupId;
    }
}
