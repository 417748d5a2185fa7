namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class UserAction : Action, IUserAction
{
    protected UserAction() : this(Guid.NewGuid().ToString())
    {
    }

    protected UserAction(string id, string? message = null, string? title = null, string? groupId = null)
    {
        Id = id;
        Message = message;
        Title = title;
        if (!string.IsNullOrEmpty(groupId))
        {
            GroupIds.Add(groupId);
        }
    }

    public string Id { get; }

    public string? Message { get; }

    public string? Title { get; }

    /// <summary>
    /// The UI's discriminator of the prompt kind.
    /// </summary>
    public abstract string Type { get; }

    public bool Dismissable { get; set; } = true;

    public bool NotSupported { get; set; }

    /// <summary>
    /// True while the UI shows the prompt in its activated (expanded) form.
    /// </summary>
    public bool Active { get; private set; }

    public void Activate() => Active = true;

    public void Deactivate() => Active = false;
}
