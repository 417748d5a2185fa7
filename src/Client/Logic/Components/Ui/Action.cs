using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// Base of every prompt in the action center: Idle, WaitingForUserInput (posted), Submitted
/// (answered) and Finished (removed).
/// </summary>
public abstract class Action : IAction
{
    private ActionState _state = ActionState.Idle;

    public event ActionStateChangedDelegate? OnStateChange;

    public ActionState State
    {
        get => _state;
        private set
        {
            _state = value;
            OnStateChange?.Invoke(value);
        }
    }

    public List<string> GroupIds { get; } = new();

    public ErrorMessage? ErrorMessage { get; set; }

    public void WaitForUserInput() => State = ActionState.WaitingForUserInput;

    public void Submit() => State = ActionState.Submitted;

    public void Finish() => State = ActionState.Finished;

    public virtual void RemoveErrorMessage() => ErrorMessage = null;
}
