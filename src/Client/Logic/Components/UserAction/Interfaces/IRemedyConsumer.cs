namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Receives the remedies a gateway pushes over its control channel.
/// </summary>
public interface IRemedyConsumer
{
    Task ConsumeAsync(IConsumable consumable);
}
