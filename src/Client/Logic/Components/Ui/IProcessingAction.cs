/*
 * Marks an action that can be busy and announces when its processing ends.
 */
namespace Shared.Client.Logic.Components.Ui;

public interface IProcessingAction
{
    bool Processing { get; set; }

    event ProcessingDoneDelegate OnProcessingDone;
}
