/*
 * Told when the user has finished a pending action.
 */
namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

public interface IUserActionEndListener
{
    void UserActionFinished();
}
