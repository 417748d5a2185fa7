namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the user to accept the profiles a collective's administrator pushed.
/// </summary>
public class ProfileConfigurationUpdateAction : UserAction
{
    private const string ProfileConfigurationUpdateId = "profile-configuration-update";

    public ProfileConfigurationUpdateAction(Func<Task> applyProfileConfiguration) : base(ProfileConfigurationUpdateId)
    {
        ApplyProfileConfiguration = applyProfileConfiguration;
    }

    public Func<Task> ApplyProfileConfiguration { get; }

    public override string Type => "profileConfigurationUpdate";
}
