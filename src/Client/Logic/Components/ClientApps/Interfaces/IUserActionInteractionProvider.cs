namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

/// <summary>
/// Supplies the prompts (reason, second factor...) to answer before an app opens.
/// </summary>
public interface IUserActionInteractionProvider
{
}
