/*
 * Runs a polling loop over a three-state machine of idle, setup and profile. Each pass first
 * applies any state queued by events or by profile processing, then lets the current state do its
 * work, which calls back into ProcessSetupAsync or ProcessProfileAsync. Status events move idle to
 * setup, and a pending setup update moves profile back to setup. Shutdown or disposal clears the
 * flag that ends the loop. State changes go through UpdateInternalStateAsync only, and the current
 * state decides whether a requested move is allowed.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic;

public class BusinessLogic : IStateLogic, IDisposable
{
    private readonly SetupLogic _setupLogic;
    private readonly StatusProvider _statusProvider;
    private readonly SessionCollectionLogic _sessionCollectionLogic;
    /// <summary>
    /// Milliseconds the loop thread sleeps after each pass.
    /// </summary>
    private readonly int _processLoopWait;
    private readonly bool _waitForReady;

    private bool _keepRunning = true;
    private BusinessLogicState _internalState;
    /// <summary>
    /// Pending state, applied at the start of the next loop pass; a newer queue call overwrites it
    /// and the clean-up event drops it.
    /// </summary>
    private BusinessLogicState? _queuedState;

    public static BusinessLogic Create(
        SetupLogic setupLogic,
        StatusProvider statusProvider,
        SessionCollectionLogic sessionCollectionLogic,
        int processLoopWait,
        bool waitForReady = true) =>
        new(
            setupLogic,
            statusProvider,
            sessionCollectionLogic,
            processLoopWait,
            waitForReady);

    /// <summary>
    /// Only when constructed with waitForReady false does this leave idle for setup at once;
    /// otherwise it returns and the move to setup is left to the ready event.
    /// </summary>
    public async Task WaitForReady()
    {
        if (_waitForReady)
        {
            return;
        }

        await UpdateInternalStateAsync(new SetupState(this));
    }

    private BusinessLogic(
        SetupLogic setupLogic,
        StatusProvider statusProvider,
        SessionCollectionLogic sessionCollectionLogic,
        int processLoopWait,
        bool waitForReady = true)
    {
        // Every instance starts idle, and idle accepts any transition.
        _internalState = new IdleState(this);
        _processLoopWait = processLoopWait;
        _waitForReady = waitForReady;

        _setupLogic = setupLogic;
        _setupLogic.OnSetupWillBeUpdated += HandleOnSetupWillBeUpdated;

        _sessionCollectionLogic = sessionCollectionLogic;

        _statusProvider = statusProvider;
        _statusProvider.OnReady += HandleOnReady;
        _statusProvider.OnCleanUpState += HandleOnCleanUpState;
        _statusProvider.OnShutdown += HandleOnShutdown;
    }

    public void Dispose()
    {
        Log.Debug("Begin dispose");
        
        // The loop flag is cleared before the sessions are disposed, so the loop starts no new
        // pass on disposed sessions.
        Shutdown();
        _sessionCollectionLogic.Dispose();

        _setupLogic.OnSetupWillBeUpdated -= HandleOnSetupWillBeUpdated;
        _statusProvider.OnReady -= HandleOnReady;
        _statusProvider.OnCleanUpState -= HandleOnCleanUpState;
        _statusProvider.OnShutdown -= HandleOnShutdown;
        
        Log.Debug("Dispose completed");

        GC.SuppressFinalize(this);
    }

    public void Shutdown() => _keepRunning = false;

    /// <summary>
    /// Runs until Shutdown, the shutdown event or Dispose clears _keepRunning; the flag is checked
    /// only between passes, so a pass already in progress finishes first.
    /// </summary>
    public async Task StartAsync()
    {
        while (_keepRunning)
        {
            var currentTime = Time.GetTimeInSecondsSinceStart();

            await ProcessAsync(currentTime);
            // Thread.Sleep blocks the calling thread for the whole wait.
            Thread.Sleep(_processLoopWait);
        }
    }

    private async Task ProcessAsync(Time currentTime)
    {
        // The queued state is applied before processing, so a state queued during the previous
        // pass, such as setup after the profile ran out, is processed in this same pass.
        await UpdateToQueuedStateAsync();

        await _internalState.ProcessAsync(currentTime);
    }

    public async Task ProcessSetupAsync(Time currentTime)
    {
        var setupFinished = _setupLogic.Process(currentTime);

        if (!setupFinished)
        {
            return;
        }

        // A shutdown requested while setup was processing keeps the logic in setup instead of
        // moving on to profile.
        if (!_keepRunning)
        {
            return;
        }

        // Unlike ProcessProfileAsync, this switches state immediately; the profile state does its
        // first work on the next pass.
        await UpdateInternalStateAsync(new ProfileState(this));
    }

    public async Task ProcessProfileAsync(Time currentTime)
    {
        var stillHasProfile = await _sessionCollectionLogic.ProcessAsync(currentTime);

        if (!stillHasProfile)
        {
            // Queued, not switched, so the change happens at the start of the next pass through
            // UpdateToQueuedStateAsync.
            QueueState(new SetupState(this));
        }
    }

    public Task PrepareStateAsync(IInternalState internalState)
    {
        Log.Debug($"Prepare state '{internalState.PrintClassName()}'");

        // Operator precedence groups this as (setup and no setup created and no migration pending)
        // or profile, so entering profile always reports state while entering setup reports it
        // only in that one case.
        if (internalState is SetupState && (!_statusProvider.AppSettings.Setup.Created && !_setupLogic.WillMigrate) ||
            internalState is ProfileState)
        {
            _statusProvider.SendCurrentState();
        }

        return Task.CompletedTask;
    }

    public void DiscardState(IInternalState internalState)
    {
        Log.Debug($"Discard state '{internalState.PrintClassName()}'");
    }

    private void QueueState(BusinessLogicState queuedState)
    {
        Log.Debug($"Queuing state '{queuedState.PrintClassName()}'");

        // Only the latest queued state is kept.
        _queuedState = queuedState;
    }

    private async Task UpdateToQueuedStateAsync()
    {
        if (_queuedState is null)
        {
            return;
        }
        
        Log.Debug($"Queued state ['{_queuedState}']");

        await UpdateInternalStateAsync(_queuedState);
        // The queued state is cleared even when the transition was refused, so a rejected request
        // is dropped rather than retried.
        _queuedState = null;
    }

    private async Task UpdateInternalStateAsync(BusinessLogicState newState)
    {
        // The current state validates the target and, if allowed, runs discard and prepare first,
        // so during those callbacks _internalState still holds the old state.
        var success = await _internalState.DoTransitionAsync(newState);

        if (!success)
        {
            return;
        }
        
        Log.Debug($"NewLogicState ['{newState}', prev '{_internalState}']");

        _internalState = newState;
    }

    private void HandleOnReady()
    {
        // Ready starts setup only from idle; in setup or profile it has no effect.
        if (_internalState is IdleState)
        {
            QueueState(new SetupState(this));
        }
    }

    private void HandleOnCleanUpState()
    {
        // Drops a pending transition without changing the current state.
        _queuedState = null;
    }

    private void HandleOnShutdown()
    {
        Log.Debug("Shutdown requested");
        _keepRunning = false;
    }

    private void HandleOnSetupWillBeUpdated()
    {
        if (_internalState is IdleState)
        {
            return;
        }

        // Idle is left to the ready event and setup is already running, so of the shown states
        // only profile queues setup here.
        if (_internalState is SetupState)
        {
            return;
        }

        QueueState(new SetupState(this));
    }
}
