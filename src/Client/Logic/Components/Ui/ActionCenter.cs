/*
 * Keeps the client's list of pending user-facing actions and passes their changes to consumers as
 * events. RequestNewInput adds or merges an action, puts it into waiting-for-input and raises
 * OnPendingConsumerActionsUpdated. RemoveRequest takes out the action and every action sharing one
 * of its group ids, finishes it, and notifies unless silent. Activate, deactivate, cancel and
 * confirm calls look up user actions by Id in the same list. Replacing AppShortcutStore,
 * deactivating and cancelling also raise OnSendCurrentState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// The shared _actions list is not locked, so callers must not run these members at the same
    /// time.
    /// </summary>
    public class ActionCenter : IActionCenter, IActionCenterSession, IActionCenterConsumer, IAppLauncher
    {
        private readonly List<IAction> _actions;
        private readonly IShortcutHandler _shortcutHandler;

        private AppShortcutStore _appShortcutStore;

        public event AppShortcutLaunchedDelegate OnAppShortcutLaunched;
        public event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
        public event AppTriggeredDelegate OnAppTriggered;
        public event AppCancelledDelegate OnAppCancelled;
        public event WeblinkActivatedDelegate OnSendWeblink;
        public event SamlLinkDelegate OnSendSamlLink;
        public event SendCurrentStateDelegate OnSendCurrentState;
        public event AutoLoginCancelledDelegate OnAutoLoginCancelled;
        public event MessageOfTheDayConfirmedDelegate OnMessageOfTheDayConfirmed;

        public AppShortcutStore AppShortcutStore
        {
            get => _appShortcutStore;
            // Every assignment, even of the same store, raises OnSendCurrentState so consumers get
            // the new shortcuts.
            set
            {
                _appShortcutStore = value;
                SendCurrentState();
            }
        }

        public ActionCenter(IShortcutHandler shortcutHandler)
        {
            _actions = new List<IAction>();
            _appShortcutStore = new AppShortcutStore();
            _shortcutHandler = shortcutHandler;
            // Weblinks reported by the shortcut handler are forwarded unchanged through
            // OnSendWeblink.
            _shortcutHandler.WeblinkActivated += SendWeblink;
        }

        public void CleanUp()
        {
            // Iterates over a copy and stops background tasks only on OtpAction entries; Finish is
            // not called on any action before the list is cleared.
            foreach (var action in _actions.ToList())
            {
                (action as OtpAction)?.StopTask();
            }

            _actions.Clear();
            _appShortcutStore.Clear();
            NotifyOnPendingConsumerActionsUpdated();
        }

        public void Launch(string uri, string source)
        {
            Log.Info($"Launching App with URL '{uri}'");
            // The handler's result reports whether the URL was recognised and is passed on as the
            // third event argument.
            var isKnown = _shortcutHandler.HandleUrl(uri);
            OnAppShortcutLaunched?.Invoke(uri, source, isKnown);
        }

        public void AppTriggered(string id)
        {
            OnAppTriggered?.Invoke(id);
        }

        public void AppCancelled(string id)
        {
            OnAppCancelled?.Invoke(id);

            // Any user action with this id is handled here, whatever its type; the event above
            // fires even when none is found.
            var licenseOverFlowAction = GetUserActionFromId(id);
            
            if (licenseOverFlowAction == null)
            {
                return;
            }
            
            licenseOverFlowAction.Deactivate();

            // Non-dismissable actions stay listed in their deactivated state.
            if (licenseOverFlowAction.Dismissable)
            {
                RemoveRequest(licenseOverFlowAction);
            }
            
            SendCurrentState();
        }

        public void SendWeblink(string url)
        {
            OnSendWeblink?.Invoke(url);
        }

        public void SendSamlLink(string url, Guid? liveAppInstance)
        {
            OnSendSamlLink?.Invoke(url, liveAppInstance);
        }

        public void ActivateAction(string id)
        {
            var action = GetUserActionFromId(id);
            if (action == null)
            {
                Log.Debug($"Nothing to activate '{id}'.");
                return;
            }

            action.Activate();
        }

        public void DeactivateAction(string id)
        {
            var action = GetUserActionFromId(id);
            if (action == null)
            {
                Log.Debug($"Nothing to deactivate '{id}'.");
                return;
            }

            action.Deactivate();

            // Only unsupported actions are dropped on deactivation; state is sent in either case.
            if (action.NotSupported)
            {
                RemoveRequest(action);
            }

            SendCurrentState();
        }

        /// <summary>
        /// Returns the first IUserAction whose Id matches, or null; actions not implementing
        /// IUserAction are never matched.
        /// </summary>
        public IUserAction GetUserActionFromId(string id) => _actions.Where(action => action is IUserAction).Cast<IUserAction>().FirstOrDefault(ua => ua.Id == id);

        public List<IAction> GetPendingConsumerActions()
        {
            Log.Trace($"Retrieve pending consumer actions");

            // Returns a new list, so callers can enumerate it while this class adds or removes
            // actions.
            return _actions.ToList();
        }

        public void RequestNewInput(IAction action)
        {
            // An action already present is not added again but is still put back into waiting for
            // input and reported to consumers.
            if (!ActionAlreadyExist(action))
            {
                AddAction(action);
            }
            
            Log.Debug($"Request new input for '{action.PrintClassName()}'");

            action.WaitForUserInput();
            
            NotifyActionUpdated(action);
        }

        /// <param name="silent">If the remove event is internal we don't have to tell the consumer</param>
        public void RemoveRequest(IAction action, bool silent = false)
        {
            if (Log.IsDebugEnabled)
            {
                var silentLog = silent ? "silently" : "";
                Log.Debug($"RemoveRequest '{action.PrintClassName()}' {silentLog}");
            }
            
            if (!ActionAlreadyExist(action))
            {
                Log.Debug("Action could not be found");
                return;
            }

            // Removal cascades by group: with this action in group "a", another in "a" and "b" and
            // a third only in "b", the first two go and the third stays, because only this
            // action's own group ids are scanned.
            try
            {
                var actionsToRemove = new List<IAction>();
                foreach (var groupId in action.GroupIds)
                {
                    actionsToRemove.AddRange(_actions.Where(a => a.GroupIds.Contains(groupId)).Distinct());
                }

                foreach (var actionToRemove in actionsToRemove)
                {
                    _actions.Remove(actionToRemove);
                }

                _actions.Remove(action);
            }
            catch (ArgumentOutOfRangeException)
            {
                // On this exception Finish is skipped and consumers are not notified.
                Log.Warn("Action already removed.");
                return;
            }

            action.Finish();

            if (!silent)
            {
                NotifyActionUpdated(action);
            }
        }

        private void AddAction(IAction action)
        {
            // A grouped user action whose Id is already listed merges into the stored one instead:
            // stored groups {"g1"} plus incoming {"g1","g2"} become {"g1","g2"}, and the incoming
            // object is dropped.
            if (action is IUserAction userAction && userAction.GroupIds.Count > 0)
            {
                var existingAction = GetUserActionFromId(userAction.Id);
                if (existingAction != null)
                {
                    userAction.GroupIds.ForEach(e =>
                    {
                        if (!existingAction.GroupIds.Contains(e))
                        {
                            existingAction.GroupIds.Add(e);
                        }
                    });
                    return;
                }
            }

            // Any older NewClientUpdateAction entries are removed first, so only the newest one
            // stays listed.
            if (action is NewClientUpdateAction)
            {
                var updateActionList = _actions.FindAll(a => a is NewClientUpdateAction);
                foreach (var updateAction in updateActionList)
                {
                    _actions.Remove(updateAction);
                }
            }

            _actions.Add(action);
        }

        private bool ActionAlreadyExist(IAction action)
        {
            // Ungrouped actions only need to be in the list; grouped ones must also match the
            // stored action's GroupIds through Equals, and otherwise AddAction runs and may merge
            // the groups.
            if (action.GroupIds.Count == 0)
            {
                return _actions.Contains(action);
            }

            var myAction = _actions.Find(a => a.Equals(action));
            if (myAction == null)
            {
                return false;
            }

            return action.GroupIds.Equals(myAction.GroupIds);
        }

        public void SendCurrentState()
        {
            OnSendCurrentState?.Invoke();
        }

        public void CancelAutoLogin()
        {
            foreach (var action in _actions.ToList())
            {
                // Both flags are cleared on each listed login action before consumers hear of the
                // cancellation.
                if (action is AuthenticationLoginAction authAction)
                {
                    authAction.AutoLoginOngoing = false;
                    authAction.Processing = false;
                }
            }
            OnAutoLoginCancelled?.Invoke();
        }

        public void ConfirmMessageOfTheDay(string id, bool hideMessage)
        {
            // Ids that are unknown or belong to another action type are ignored.
            if (GetUserActionFromId(id) is not MessageOfTheDayAction motDAction)
            {
                return;
            }
            
            RemoveRequest(motDAction);

            // The action is removed either way; the collective and message are only reported when
            // the user asks to hide them.
            if (hideMessage)
            {
                OnMessageOfTheDayConfirmed?.Invoke(motDAction.Collective, motDAction.Message);
            }
        }

        private void NotifyActionUpdated(IAction action)
        {
            if (action != null)
            {
                NotifyOnPendingConsumerActionsUpdated();
            }
        }

        private void NotifyOnPendingConsumerActionsUpdated()
        {
            Log.Trace($"[{nameof(NotifyOnPendingConsumerActionsUpdated)}]");
            OnPendingConsumerActionsUpdated?.Invoke();
        }
    }
}
