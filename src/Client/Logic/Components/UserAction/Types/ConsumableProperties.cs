namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// How a consumable's prompt is posted; handed from ConsumeAsync to RequestAction.
/// </summary>
public class ConsumableProperties
{
}
