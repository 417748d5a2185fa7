/*
 * Drives one VPN driver from a periodic Process call. A retry timer gates each pass, and a pass
 * connects when the site prerequisites hold, pushes the log level and site config, and reports
 * popped gateway disconnections to the driver. Driver callbacks can arrive between passes, so new
 * site lists are parked in _updatedSites under a lock on the site status provider and applied on
 * the next pass. Status reads Working while work may be pending and Idle once a pass finishes with
 * the driver in sync. Dispose unsubscribes every handler and closes the driver.
 */
using System;
using System.Linq;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Communication.Rpc;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Vpn;
using Shared.Debug;
using Shared.Base.Utility;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverLogic
    {
        public event VpnDriverSettingsChangedDelegate OnVpnStatusUpdated;
        public event NetworkIdleStatusDelegate OnNetworkIdleStatus;
        public LogicStatus Status { get; private set; }

        /// <summary>
        /// Set only by the driver's connection callback; site updates are dropped while it is
        /// false.
        /// </summary>
        private bool _connected;
        private string _ipV4;
        private string _ipV6;

        private readonly IVpnDriver _vpnDriver;
        private readonly RetryTimer _vpnDriverReconnectRetryTimer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly string _debugName;

        /// <summary>
        /// Raised after each fresh connect and on every global log-level change; the next pass
        /// sends the level and clears it.
        /// </summary>
        private bool _trySetLogLevel;
        /// <summary>
        /// Guards the close in ProcessInternal so the driver is closed once per loss of
        /// prerequisites, not on every pass.
        /// </summary>
        private bool _canUnDeploy;
        /// <summary>
        /// Latest site list reported by the driver and not yet applied; it is read and written only
        /// under the lock on _siteStatusProvider.
        /// </summary>
        private Sites.Types.Sites _updatedSites;

        public VpnDriverLogic(IVpnDriver vpnDriver, RetryTimer reconnectRetryTimer, ISiteStatusProvider siteStatusProvider,
            ICertificateProvider certificateProvider)
        {
            Status = LogicStatus.Working;
            _debugName = vpnDriver.DriverName;

            _vpnDriver = vpnDriver;
            _vpnDriverReconnectRetryTimer = reconnectRetryTimer;
            // The timer starts Inactive; Process switches it to Normal before each attempt.
            _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
            _siteStatusProvider = siteStatusProvider;
            _certificateProvider = certificateProvider;

            _vpnDriver.OnSiteStatusChanged += HandleOnSiteStatusesChanged;
            _vpnDriver.OnError += HandleError;
            _vpnDriver.OnConnectionChanged += VpnDriverOnConnectionChanged;
            _vpnDriver.OnNetworkIdleStatus += HandleNetworkIdleStatus;

            _siteStatusProvider.OnSiteConfigUpdated += HandleOnSiteConfigUpdated;

            // Log is static, so its event keeps a reference to this object until Dispose removes
            // the handler.
            Log.OnLogLevelChanged += HandleLogLevelChanged;
        }

        public void Dispose()
        {
            _vpnDriver.OnSiteStatusChanged -= HandleOnSiteStatusesChanged;
            _vpnDriver.OnError -= HandleError;
            _vpnDriver.OnConnectionChanged -= VpnDriverOnConnectionChanged;
            _vpnDriver.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
            _siteStatusProvider.OnSiteConfigUpdated -= HandleOnSiteConfigUpdated;
            Log.OnLogLevelChanged -= HandleLogLevelChanged;
            Log.Info(LogExtensions.CreateCallerLog(_debugName, "Closing connection."));
            _vpnDriver.Close();
        }

        public void Process(Time currentTime)
        {
            //Let everyone know I am working
            Status = LogicStatus.Working;

            // Nothing happens until the retry timer reports a timeout for the current time.
            if (!_vpnDriverReconnectRetryTimer.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                // The timer is restarted in Normal mode before the attempt, so a failed attempt
                // leaves it that way.
                _vpnDriverReconnectRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
                // ProcessInternal returns true on every path, so only an exception keeps the
                // Normal behaviour set above.
                if (ProcessInternal())
                {
                    _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
                    if (!_vpnDriver.OutOfSync)
                    {
                        // An out-of-sync driver keeps Status at Working, so callers know more work
                        // is pending.
                        Status = LogicStatus.Idle;
                    }
                }
            }
            catch (System.IO.IOException e)
            {
                // IO and RPC failures are logged and swallowed; the timer stays in Normal for a
                // later attempt.
                Log.Error(LogExtensions.CreateCallerLog(_debugName, $"Connection failed. Reason '{e.Message}'."));
            }
            catch (RpcException e)
            {
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Unexpected RPC error received. Error '{e.RpcError}'."));
            }
            catch (FormatException e)
            {
                // Format and not-implemented errors are rethrown as an API incompatibility and
                // escape Process.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (NotImplementedException e)
            {
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
        }

        public void LogExtraInfo()
        {
            _vpnDriver.LogExtraInfo();
        }

        private bool ProcessInternal()
        {
            // While disconnected and the prerequisites are unmet, the pass ends without
            // connecting.
            if (!_vpnDriver.Connected)
            {
                if (!_siteStatusProvider.ArePrerequisitesFulfilled())
                {
                    // Wait!
                    return true;
                }
                Log.Info(LogExtensions.CreateCallerLog(_debugName, "Connecting."));
                _vpnDriver.Connect();
                // A new connection gets the current log level on this same pass.
                _trySetLogLevel = true;
            }

            if (_trySetLogLevel)
            {
                Log.Info(LogExtensions.CreateCallerLog(_debugName,
                    $"Setting log level to '{Log.Level}'."));
                _vpnDriver.SetLogLevel(Log.Level);
                _trySetLogLevel = false;
            }

            if (!_siteStatusProvider.ArePrerequisitesFulfilled())
            {
                //Sites cannot be populated (non authenticated - certificates needs update - VPN certificate update)
                //This is pretty unusual and could mean network issues because otherwise we should have been suspended
                if (_canUnDeploy)
                {
                    Log.Info(LogExtensions.CreateCallerLog(_debugName, "Closing connection - waiting for prerequisites (re-authenticate || VPN certificate || Suspend)."));
                    _vpnDriver.Close();
                    _canUnDeploy = false;
                }
            }
            else
            {
                // Re-arms the one-time close for the next time the prerequisites are lost.
                _canUnDeploy = true;
                if (_vpnDriver.Connected && _siteStatusProvider.SiteConfig != null)
                {
                    // The config is pushed on every pass while connected, not only when it
                    // changes.
                    _vpnDriver.SynchronizeSiteConfig(_siteStatusProvider.SiteConfig);
                }
            }

            // Uses the same lock as the driver callbacks, so a list queued during this swap is
            // neither lost nor applied twice.
            lock (_siteStatusProvider)
            {
                //Inform the tray about new sites
                if (_updatedSites != null)
                {
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Applying site updates from the driver."));
                    _siteStatusProvider.Sites = _updatedSites;
                    _updatedSites = null;
                }
            }

            // Pops pending disconnections from the provider; they are forwarded only when the list
            // is non-empty.
            var disconnectedSites = _siteStatusProvider.PopDisconnectedSites();
            if (disconnectedSites.Count > 0)
            {
                _vpnDriver.GatewayDisconnected(disconnectedSites);
            }

            return true;
        }

        private void HandleError(VpnErrorCode code, string message)
        {
            
            // Errors reported while the session is suspended are only logged at debug level.
            if(_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring driver error because this session is suspended");
                return;
            }

            Log.Warn(LogExtensions.CreateCallerLog(_debugName, $"Error: '{code}'. Message: " + message));

            bool isCertError = code.IsBadClientCertificate();

            // A bad client certificate forces a VPN certificate renewal, unless a CA certificate
            // update is already forced. For example, when the force-update mode is NextCaCert the
            // error is only logged; in any other mode the mode becomes VpnCert.
            if (isCertError &&
                _certificateProvider.CertificationForceUpdate !=
                CertificationForceUpdate.NextCaCert // Certificate error is treated as internal error
               )
            {
                Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Rejected the VPN certificate with '{message}'. Will renew it."));
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            }
        }

        private void HandleNetworkIdleStatus(uint secondsIdle)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring idle timeout update because this session is suspended");
                return;
            }

            // The idle seconds reach subscribers unchanged, except while the session is suspended.
            OnNetworkIdleStatus?.Invoke(secondsIdle);
        }

        public delegate void NetworkIdleStatusDelegate(uint secondsIdle);

        private void HandleOnSiteStatusesChanged(Sites.Types.Sites sites, string ip4, string ip6)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring site update because this session is suspended");
                return;
            }

            // Updates that arrive before the driver reports a connection, or after it reports a
            // disconnect, are dropped.
            if (!_connected)
            {
                Log.Debug("Ignoring site update because driver disconnect is ongoing");
                return;
            }

            var statuses = string.Join(";", sites.Statuses);
            Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Statuses: '{statuses}'"));
            lock (_siteStatusProvider)
            {
                // Priority to latest sites if we are already deferring one.
                if (_updatedSites != null)
                {
                    Log.Debug("Got new sites updated. Ignoring queued.");
                }
                // Only the newest list is kept; any list still queued from an earlier callback is
                // overwritten.
                _updatedSites = sites;
            }
            _ipV4 = ip4;
            _ipV6 = ip6;
            // Subscribers get the IPs right away, while the site list waits for the next Process
            // pass.
            OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
        }

        private void HandleOnSiteConfigUpdated(SiteConfig siteConfig)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring site config update because this session is suspended");
                return;
            }

            //If the siteConfig has been updated, by the tray service tell the driver to update its config, to match the tray one
            //But before that, try to connect! Thus VPN, DNS should be ready to see and activating sites
            Status = LogicStatus.Working;
        }

        private void VpnDriverOnConnectionChanged(bool connected)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring driver connection update because this session is suspended");
                return;
            }

            // On disconnect, the queued site list is dropped and every site is marked disconnected
            // under the shared lock. This way a pending update cannot re-mark sites as connected
            // afterwards.
            if (!connected)
            {
                lock (_siteStatusProvider)
                {
                    _updatedSites = null;
                    _siteStatusProvider.SetAllSitesDisconnected();
                }
            }

            _connected = connected;
            OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
        }

        private void HandleLogLevelChanged(LogLevel logLevel)
        {
            // The new level itself is not stored; the next pass reads Log.Level when it sends it.
            _trySetLogLevel = true;
        }

        public delegate void VpnDriverSettingsChangedDelegate(bool connected, string ipV4, string ipV6);
    }
}
