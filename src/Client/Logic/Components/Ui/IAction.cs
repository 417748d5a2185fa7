namespace Shared.Client.Logic.Components.Ui;

public interface IAction
{
    /// <summary>
    /// Empty when the action belongs to no group.
    /// </summary>
    List<string> GroupIds { get; }

    void WaitForUserInput();

    void Finish();
}
