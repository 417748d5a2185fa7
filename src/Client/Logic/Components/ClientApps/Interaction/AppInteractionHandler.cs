/*
 * Runs a client app's sequence of user interactions and launches the app when they are done.
 * HandleAppPressedAsync discards any interaction in progress, loads the app from the
 * ClientAppStore and starts the first interaction. A finished user action only sets a flag through
 * UserActionFinished, and the next interaction starts when SynchronizeInteractionsAsync sees that
 * flag. When no interactions remain, the app is launched unless the interaction is blocked, and
 * the interaction is disposed. Only one interaction exists at a time.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps.Interaction
{
    /// <summary>
    ///     The AppInteractionHandler class is the entry point for behaviour related to the user interaction of a client app.
    /// </summary>
    public class AppInteractionHandler : IUserActionEndListener
    {
        private readonly ClientAppStore clientAppStore;
        private readonly IUserActionInteractionProvider userActionInteractionProvider;
        private readonly IAppLauncher appLauncher;
        /// <summary>
        /// The single active interaction, or null when idle. It is replaced on each press and
        /// disposed on each path that ends it.
        /// </summary>
        private AppInteraction _existingAppInteraction;
        /// <summary>
        /// Set when a user action ends and consumed by SynchronizeInteractionsAsync, so the next
        /// step runs on that call rather than inside the listener callback.
        /// </summary>
        private bool _processNextInteraction;

        public AppInteractionHandler(
            ClientAppStore clientAppStore,
            IUserActionInteractionProvider userActionInteractionProvider,
            IAppLauncher appLauncher
        )
        {
            this.clientAppStore = clientAppStore;
            this.userActionInteractionProvider = userActionInteractionProvider;
            this.appLauncher = appLauncher;
        }

        public async Task HandleAppPressedAsync(string id)
        {
            Log.Info($"Starting the process for App Shortcut '{id}'.");

            // A new press discards the previous interaction, even one that is unfinished.
            if (_existingAppInteraction != null)
            {
                DisposeAppInteraction();
            }

            if (!clientAppStore.StoredAppExists(id))
            {
                // Thrown to the caller after any previous interaction has already been disposed.
                throw new MissingIdException($"Could not retrieve stored client app with ID '{id}'");
            }

            var fetcher = new ClientAppStoreFetcher(id, clientAppStore);
            var clientApp = fetcher.GetClientApp();

            _existingAppInteraction = new AppInteraction(userActionInteractionProvider, fetcher, clientApp.DisplayName);

            await NextUserActionInteractionAsync();
        }

        public void HandleAppCancelled(string id)
        {
            _existingAppInteraction?.Dispose();
            _existingAppInteraction = null;
        }

        public async Task SynchronizeInteractionsAsync()
        {
            if (_processNextInteraction)
            {
                // The flag is cleared before awaiting, so a repeated call does not start the same
                // step twice.
                _processNextInteraction = false;
                await NextUserActionInteractionAsync();
            }
        }

        private async Task NextUserActionInteractionAsync()
        {
            if (_existingAppInteraction == null)
            {
                Log.Warn("App Shortcut is not available for interaction.");
                return;
            }

            try
            {
                if (_existingAppInteraction.InteractionsExists())
                {
                    // The handler passes itself as the IUserActionEndListener, through which the
                    // finished action sets the flag that advances to the next step.
                    await _existingAppInteraction.PrepareNextInteractionAsync(this);
                    // Returning keeps the interaction alive for later steps. Only the other paths
                    // fall through to disposal.
                    return;
                }
                else
                {
                    AppInteractionFinished();
                }
            }
            catch (MissingIdException error)
            {
                // A missing ID ends the interaction with a warning instead of propagating. Other
                // exceptions still reach the caller.
                Log.Warn($"Failed to prepare user interaction on app with message '{error.Message}'");
            }

            // After AppInteractionFinished this runs a second time, which has no further effect
            // because the field is already null.
            DisposeAppInteraction();
        }

        public void UserActionFinished()
        {
            _processNextInteraction = true;
        }

        private void AppInteractionFinished()
        {
            var uri = _existingAppInteraction.GetAppUri();
            var displayName = _existingAppInteraction.GetAppDisplayName();

            // A blocked interaction skips the launch but is still disposed below.
            if (!_existingAppInteraction.InteractionBlocked())
            {
                try
                {
                    appLauncher.Launch(uri, displayName);
                }
                catch (ErrorMessageException e)
                {
                    // Launch errors are logged rather than rethrown, so disposal still follows.
                    Log.Error($"App {uri} crashed unexpectedly. " + e.Message);
                }
            }
            else
            {
                Log.Info($"AppShortcut URL was prevented from opening. {uri}");
            }

            DisposeAppInteraction();
        }

        private void DisposeAppInteraction()
        {
            // Resetting the flag keeps a stale finished action from advancing the next app's
            // interaction.
            _processNextInteraction = false;
            _existingAppInteraction?.Dispose();
            _existingAppInteraction = null;
        }
    }
}
