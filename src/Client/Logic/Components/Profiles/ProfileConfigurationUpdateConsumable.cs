using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// Asks the user to accept a stored profile configuration; accepting runs the apply function.
/// </summary>
public class ProfileConfigurationUpdateConsumable : IConsumable
{
    public ProfileConfigurationUpdateConsumable(Func<Task> applyProfileConfiguration)
    {
        ApplyProfileConfiguration = applyProfileConfiguration;
    }

    public Func<Task> ApplyProfileConfiguration { get; }
}
