/*
 * Base action that tracks a processing flag set on submit and cleared when the action finishes or
 * goes idle.
 */
namespace Shared.Client.Logic.Components.Ui;

public abstract class ProcessingAction : Action, IProcessingAction
{
    private bool _processing;
    
    public event ProcessingDoneDelegate OnProcessingDone;

    public bool Processing
    {
        get => _processing;
        // Each assignment of false raises OnProcessingDone, even when the flag was already false.
        set
        {
            _processing = value;
            if (!_processing)
            {
                OnProcessingDone?.Invoke();
            }
        }
    }
    
    protected ProcessingAction()
    {
        OnStateChange += HandleStateChanged;
    }

    private void HandleStateChanged(ActionState state)
    {
        if (state is ActionState.Finished or ActionState.Idle)
        {
            Processing = false;
        }
    }

    protected void SubmitWithProcessing()
    {
        // The flag is set before Submit so handlers already see processing.
        Processing = true;
        Submit();
    }
}
