/*
 * Life cycle of an action-center prompt, from Idle through Finished.
 */
namespace Shared.Client.Logic.Components.Ui;

public enum ActionState
{
    Idle,
    WaitingForUserInput,
    Submitted,
    Finished
}
