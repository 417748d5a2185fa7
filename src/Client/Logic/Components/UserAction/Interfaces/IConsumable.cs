namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Something the user-action life cycle turns into a prompt (message of the day, remedy, update...).
/// </summary>
public interface IConsumable
{
}
