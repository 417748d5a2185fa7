namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A prompt the UI addresses by id.
/// </summary>
public interface IUserAction : IAction
{
    string Id { get; }

    bool Dismissable { get; }

    bool NotSupported { get; }

    void Activate();

    void Deactivate();
}
