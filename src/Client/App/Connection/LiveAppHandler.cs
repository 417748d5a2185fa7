using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Factory;
using Shared.Debug;

namespace Shared.Client.App.Connection
{
    /// <summary>
    /// A handler for the <see cref="EmpowerLiveApp"/> connection between the client and the UI.
    /// <see cref="LiveAppHandler"/> takes a factory for <see cref="EmpowerLiveApp"/> objects and, if requested,
    /// shuts down the client through the given action when the UI connection is lost.
    /// </summary>
    public class LiveAppHandler
    {
        /// <summary>
        /// Once set this never goes back to false; a disposed handler stays disposed even if
        /// KillConnections was skipped.
        /// </summary>
        private bool _disposing;

        private readonly EmpowerLiveAppFactory _liveAppFactory;
        private readonly bool _quitOnConnectionLost;

        private Timer? _delayTimer;
        private EmpowerLiveApp? _connection;
        private readonly Action _requestShutdown;
        private readonly object _lock;

        public LiveAppHandler(EmpowerLiveAppFactory empowerLiveAppFactory, bool quitOnConnectionLost, Action requestShutdown)
        {
            _liveAppFactory = empowerLiveAppFactory;
            _quitOnConnectionLost = quitOnConnectionLost;
            _requestShutdown = requestShutdown;
            _lock = new object();
        }

        /// <summary>
        /// With killConnections false the current link stays open, but its later disconnect neither
        /// clears the slot nor starts the shutdown timer.
        /// </summary>
        public void Dispose(bool killConnections)
        {
            _disposing = true;
            if (killConnections)
            {
                KillConnections();
            }
        }

        private void KillConnections()
        {
            lock (_lock)
            {
                _connection?.Dispose();
                _connection = null;
            }
        }

        /// <summary>
        /// Create a new Empower live app instance. It will also cancel any shutdown timer currently in progress.
        /// Only one live app can exist by the current design.
        /// </summary>
        /// <param name="communication">Communication object.</param>
        public IDisposable? CreateLiveApp(Base.Stream.Interfaces.ITextMessageCommunication communication)
        {
            EmpowerLiveApp liveApp;
            lock (_lock)
            {
                // Only one UI link at a time; a second caller gets null and its communication is
                // not wrapped.
                if (_connection != null)
                {
                    Log.Warn("Rejected incoming UI connection because a UI connection is already active.");
                    return null;

                }

                // A reconnect within the delay cancels the pending shutdown.
                _delayTimer?.Dispose();
                _delayTimer = null;

                // Created and stored under the lock, so a racing second caller sees this link.
                liveApp = _liveAppFactory.Create(communication);
                _connection = liveApp;
            }

            StartLiveAppConnection(liveApp);
            return liveApp;
        }

        private void StartLiveAppConnection(EmpowerLiveApp liveApp)
        {
            lock (_lock)
            {
                _connection = liveApp;
            }

            StartConnectionWorker(liveApp);

            Log.Info("UI has connected to service.");
        }

        private void StartConnectionWorker(EmpowerLiveApp liveApp)
        {
            liveApp.Start();
            // The handler is attached after Start, so a disconnect raised before this line is not
            // seen.
            liveApp.OnDisconnect += () =>
            {
                Log.Info("UI connection has disconnected.");
                TearDownLiveApp(liveApp);
            };
        }

        private void TearDownLiveApp(EmpowerLiveApp liveApp)
        {
            var startDelayTimer = false;

            if (!_disposing)
            {
                lock (_lock)
                {
                    // Only the link that is still current is torn down; a stale disconnect from an
                    // older link leaves the slot and timer alone.
                    if (_connection == liveApp)
                    {
                        _connection = null;
                        startDelayTimer = true;
                    }
                }
            }

            if (_disposing || !startDelayTimer)
            {
                return;
            }

            if (_quitOnConnectionLost)
            {
                DelayedShutdown();
            }

            // Disposal happens only for the link that was current and only while not disposing;
            // otherwise the link is left for KillConnections.
            if (!_disposing)
            {
                liveApp.Dispose();
            }
        }

        /// <summary>
        /// Ping connected UI with a generic request
        /// </summary>
        /// <param name="timeoutMilliseconds">Maximum time in milliseconds the request will block</param>
        public Task<bool> PingAsync(int timeoutMilliseconds)
        {
            if (FetchConnection() is { } liveApp)
            {
                return liveApp.PingAsync(timeoutMilliseconds);
            }

            Log.Debug("Ping requested but no UI connection is available.");
            return Task.FromResult(false);
        }

        /// <summary>
        /// Delayed shutdown for the client when the connection to UI is lost
        /// </summary>
        private void DelayedShutdown()
        {
            Log.Info("Lost connection to UI. Will shut down client in 10s if no new connection is established.");
            lock (_lock)
            {
                // Replaces any earlier timer without disposing it; CreateLiveApp disposes only the
                // one held here.
                _delayTimer = new Timer(_ =>
                    {
                        Log.Info("Shutting down the service because the UI connection is lost.");
                        _requestShutdown();
                    },
                    state: null, dueTime: 10 * 1000, period: Timeout.Infinite); // Wait 10s for new connection
            }
        }

        private EmpowerLiveApp? FetchConnection()
        {
            lock (_lock)
            {
                return _connection;
            }
        }
    }
}
