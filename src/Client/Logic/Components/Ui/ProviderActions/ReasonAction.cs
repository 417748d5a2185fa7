namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A gateway asks the user for the reason (justification) of the access.
/// </summary>
public class ReasonAction : UserAction
{
    public ReasonAction(string id, string message, string? groupId) : base(id, message, null, groupId)
    {
    }

    /// <summary>
    /// The user's answer.
    /// </summary>
    public string? Reason { get; set; }

    public override string Type => "reason";
}
