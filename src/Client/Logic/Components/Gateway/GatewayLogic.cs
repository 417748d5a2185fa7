/*
 * Keeps one control-channel connection to a gateway alive, and keeps the gateway's view of this
 * client's tokens and unreachable sites current, driven by repeated calls to Process with the
 * current time. Token-provider and device-claims events only set flags and the pending
 * TokenActions value. The login, token-update and unreachable-sites requests are started and
 * polled inside Process, so all network work happens on the caller's tick. Process waits for the
 * reconnect timer, then runs ProcessInternal, which creates the client when needed, and then
 * ProcessApis, which steps through login, token update and unreachable sites in that order.
 * Process also turns exceptions from these steps into token refreshes or timer changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;




namespace Shared.Client.Logic.Components.Gateway
{
    public class GatewayLogic : IGatewayLogic, IDisposable
    {
        /// <summary>
        /// Null until ProcessInternal creates a client, and set back to null by
        /// DisposeControlChannel when the connection is lost or on Dispose.
        /// </summary>
        private IControlChannelClient _controlChannelClient;
        /// <summary>
        /// In-flight requests are kept across Process calls until ResultCollected turns true; null
        /// means no request is outstanding, so the next pass starts a new one.
        /// </summary>
        private IControlChannelRequestHandler _loginRequestHandler;
        private IControlChannelRequestHandler _updateTokensRequestHandler;
        /// <summary>
        /// True after a claims-token refresh has been requested; it blocks the login step in
        /// ProcessApis until HandleClaimsTokenUpdated clears it.
        /// </summary>
        private bool _waitingClaimsTokenUpdate;
        /// <summary>
        /// Set by every accepted token event and cleared when a login or update request is sent, so
        /// it tells whether tokens changed while a request was in flight.
        /// </summary>
        private bool _hasIncomingTokenDuringRequest;
        /// <summary>
        /// Set by the first ClaimsTokenInvalidException and cleared after any pass that ends
        /// without an exception, so only two such exceptions in a row change the reconnect timer.
        /// </summary>
        private bool _invalidClaimsTokenDetected;
        /// <summary>
        /// Starts at Login so the first connected pass logs in.
        /// </summary>
        private TokenActions _tokenAction = TokenActions.Login;
        /// <summary>
        /// Null means nothing to send; an empty sequence is still sent, but without the
        /// grace-period wait.
        /// </summary>
        private IEnumerable<string> _pendingUnreachableSites;
        private readonly ITokenProvider _tokenProvider;
        private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
        private readonly IControlChannelFactory _controlChannelFactory;
        private readonly RetryTimer _reconnectRetryTimer;
        private readonly RetryTimer _unreachableSiteTimer;
        private readonly object _controlChannelDisposeLock = new object();
        private readonly string _siteId;
        private readonly string _debugName;


        public bool IsConnected { get; private set; }
        /// <summary>
        /// True while disconnected, while a login or update is pending, or while unreachable sites
        /// wait to be sent.
        /// </summary>
        public bool NeedsUpdate => !IsConnected || _tokenAction != TokenActions.Nothing ||
                                   _pendingUnreachableSites != null;
        public string GatewayName { get; }


        public GatewayLogic(string siteId, string gatewayName, string debugName, IControlChannelFactory controlChannelFactory, 
                            ITokenProvider tokenProvider, IDeviceClaimsTokenConsumer deviceTokenConsumer,
                            RetryTimer increasingRetryTimer,RetryTimer unreachableSiteTimer)
        {
            _siteId = siteId;
            GatewayName = gatewayName;
            _debugName = debugName;
            _tokenProvider = tokenProvider;
            _controlChannelFactory = controlChannelFactory;
            _reconnectRetryTimer = increasingRetryTimer;
            _unreachableSiteTimer = unreachableSiteTimer;
            _tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
            _deviceTokenConsumer = deviceTokenConsumer;
            _deviceTokenConsumer.DeviceClaimsUpdated += HandleDeviceClaimsTokenUpdated;
        }


        private void ChangeTimeoutBehavior(RetryTimer.Behavior behavior)
        {
            _reconnectRetryTimer.TimeoutBehavior = behavior;
        }

        public void ForceReconnect()
        {
            // Only marks the state; the next connected pass sends a fresh login on the existing
            // client, unless a claims refresh is still awaited.
            _tokenAction = TokenActions.Login;
        }

        public void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames)
        {
            // Replaces any earlier pending list, so only the latest one is sent.
            _pendingUnreachableSites = siteNames;
            // If the grace period is already running, the timer is extended by 3.0 instead of
            // being restarted.
            if(_unreachableSiteTimer.TimeoutBehavior == RetryTimer.Behavior.Normal)
            {
                _unreachableSiteTimer.AddTimeoutBuffer(3.0);
            }
        }

        /// <summary>
        /// Shared by all three token events: it records the arrival and chooses Update unless a
        /// login is already pending.
        /// </summary>
        private void NewTokenArrived()
        {
            _hasIncomingTokenDuringRequest = true;
            // Dropping the handler reference stops an in-flight update from being polled, so the
            // next Update pass starts a new request carrying the latest tokens.
            _updateTokensRequestHandler = null;

            // A pending Login is kept because ProcessApis moves on to Update after login when the
            // arrival flag is set.
            if (_tokenAction != TokenActions.Login)
            {
                _tokenAction = TokenActions.Update;
            }
        }

        private void HandleClaimsTokenUpdated(AuthenticationData authenticationData)
        {
            if (authenticationData == null)
            {
                return;
            }

            Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"New claims token [{authenticationData.ClaimsToken.Info.TokenId}] supplied. Will send it."));

            NewTokenArrived();

            // Lets a login that was held back by a requested claims refresh go ahead on the next
            // pass.
            _waitingClaimsTokenUpdate = false;
        }

        private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
        {
            // An expired entitlement set is not sent; ProcessInternal returns Failed on every pass
            // until it is replaced.
            if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return Task.CompletedTask;
            }

            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "New entitlement token supplied. Will send it."));

            NewTokenArrived();

            return Task.CompletedTask;
        }

        private void HandleDeviceClaimsTokenUpdated(DeviceClaimsToken deviceClaimsToken)
        {
            // Device claims are forwarded only once entitlement tokens are neither expired nor
            // undefined.
            if (deviceClaimsToken == null ||
                _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired ||
                _tokenProvider.EntitlementTokensValidity == TokenValidity.Undefined)
            {
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Not updating device claims because tokens are not valid yet."));
                return;
            }

            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "New device claims supplied. Will send it."));

            NewTokenArrived();
        }

        public void Dispose()
        {
            CleanUp();
        }

        private void CleanUp()
        {
            // The channel is disposed before the events are unhooked; setting Nothing afterwards
            // leaves NeedsUpdate depending only on IsConnected and pending sites.
            DisposeControlChannel();

            _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
            _deviceTokenConsumer.DeviceClaimsUpdated -= HandleDeviceClaimsTokenUpdated;

            _waitingClaimsTokenUpdate = false;
            _tokenAction = TokenActions.Nothing;
        }

        private void DisposeControlChannel()
        {
            // The lock serializes concurrent callers; the second caller finds the client null and
            // returns after clearing the handlers.
            lock (_controlChannelDisposeLock)
            {
                // Handlers are cleared even when no client exists, so a new client never polls a
                // request made on an old one.
                _loginRequestHandler = null;
                _updateTokensRequestHandler = null;

                if (_controlChannelClient == null)
                {
                    // This happens when the remote disconnects
                    return;
                }

                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Disposing control channel client"));

                // Have to clean up before client is gone since it's referenced in logic
                _controlChannelFactory.CleanUp();
                _controlChannelClient.Dispose();
                _controlChannelClient = null;
            }
        }


        /// <summary>
        /// Does nothing until the reconnect timer has timed out; the timer is restarted before the
        /// work, so a pass that fails or throws makes the next one wait for it again.
        /// </summary>
        public void Process(Time currentTime)
        {
            if(!_reconnectRetryTimer.HasTimedOut(currentTime))
            {
                return;
            }
            try
            {
                _reconnectRetryTimer.RestartTimer(currentTime);

                ProcessResult result = ProcessInternal(currentTime);

                // Reached only when no exception was thrown, so a claims-token failure on a later
                // pass counts as the first one again.
                _invalidClaimsTokenDetected = false;

                // Success, Continue and Aborted all reset the timer; only Success on a connected
                // client sets IsConnected, and the early return leaves IsConnected unchanged for
                // the other results.
                if(result != ProcessResult.Failed)
                {
                    _reconnectRetryTimer.Reset();
                    if(result == ProcessResult.Success && _controlChannelClient?.Connection == Connection.Connected)
                    {
                        IsConnected = true;
                    }
                    return;
                }
            }
            catch (ClaimsTokenInvalidException te)
            {
                Log.Warn(LogExtensions.CreateCallerLog(_debugName, $"Could not process the claims token. Reason: {te.Message}."));
                // On the second consecutive invalid claims token the reconnect timer is switched
                // to ForceNeverTimeout, and nothing in this class switches it back.
                if (_invalidClaimsTokenDetected )
                {
                    ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
                }
                else
                {
                    _invalidClaimsTokenDetected = true;
                    Log.Warn(LogExtensions.CreateCallerLog(_debugName, "Will try to refresh claims token once."));
                    // Login is re-armed only if the refresh was started; _waitingClaimsTokenUpdate
                    // then holds it until the new claims token event arrives.
                    if (_tokenProvider.RefreshClaimsToken(te.TokenId))
                    {
                        _tokenAction = TokenActions.Login;
                        _waitingClaimsTokenUpdate = true;
                    }
                }
            }
            catch (NewClaimsTokenRequiredException nte)
            {
                Log.Warn(LogExtensions.CreateCallerLog(_debugName, $"Rejected the claims token. Reason: {nte.Message}. Will try to refresh."));

                // Unlike the invalid-token path, this path resets the timer before asking for a
                // new token id.
                _reconnectRetryTimer.Reset();

                if (_tokenProvider.UpdateTokenId(nte.TokenId))
                {
                    _tokenAction = TokenActions.Login;
                    _waitingClaimsTokenUpdate = true;
                }
            }
            catch (NewEntitlementTokenRequiredException ete)
            {
                Log.Warn(LogExtensions.CreateCallerLog(_debugName, $"Rejected the entitlement token. Reason: '{ete.Message}."));
                _reconnectRetryTimer.Reset();
                // The result is ignored and _tokenAction is left as it was.
                _tokenProvider.UpdateTokenId(ete.TokenId);
            }
            catch (ApiVersionIncompatibleException ace)
            {
                Log.Error(LogExtensions.CreateCallerLog(_debugName, $"Incompatible API version '{ace.Message}'."));

                ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
            }
            catch (SessionNotFoundException)
            {
                // A missing session forces a new login, and any pending claims-token wait is
                // dropped so that login is not held back.
                Log.Warn(LogExtensions.CreateCallerLog(_debugName, "Session not found."));
                _reconnectRetryTimer.Reset();
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = false;
            }
            catch (System.IO.IOException ioe)
            {
                // IO failures and the two listed failure types are only logged; the timer
                // restarted above is not reset, so the next attempt waits for it.
                Log.Warn(LogExtensions.CreateCallerLog(_debugName, $"Connection/request failed. Reason: '{ioe.Message}'."));
            }
            catch (Exception e) when (e is InvalidDeviceClaimsException || e is OperationFailedException)
            {
                Log.Error(LogExtensions.CreateCallerLog(_debugName, $"Connection to failed due to '{e.Message}'."));
            }

            // Reached after a Failed result or after any caught exception.
            IsConnected = false;
        }


        /// <summary>
        /// Returns Failed when a token has expired or the client can't be created; otherwise it
        /// reuses the live client or replaces a disconnected one, then runs ProcessApis in the same
        /// pass.
        /// </summary>
        private ProcessResult ProcessInternal(Time currentTime)
        {
            // Sanity check. If tokens have expired it means auth service couldn't come and retrieve them.
            if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired ||
                _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return ProcessResult.Failed;
            }

            if (_controlChannelClient?.Connection == Connection.Disconnected)
            {
                Log.Warn(LogExtensions.CreateCallerLog(_debugName, "Gateway connection is lost. Will reconnect."));
                // Disposing nulls _controlChannelClient, so the code below builds a replacement in
                // this same pass.
                DisposeControlChannel();
            }

            if (_controlChannelClient != null)
            {
                return ProcessApis(currentTime);
            }

            Log.Info(LogExtensions.CreateCallerLog(_debugName, "Creating a new connection."));

            IControlChannelClient newClient;
            try
            {
                // The factory is given this instance; only IOException is handled here, and other
                // exceptions leave this method.
                newClient = _controlChannelFactory.CreateControlChannelClient(this);
            }
            catch(System.IO.IOException ioe)
            {
                Log.Error(LogExtensions.CreateCallerLog(_debugName, $"Connection problem with reason: {ioe.Message}."));
                return ProcessResult.Failed;
            }

            _controlChannelClient = newClient;

            // A fresh client starts with no requests and must log in again.
            _loginRequestHandler = null;
            _updateTokensRequestHandler = null;
            _tokenAction = TokenActions.Login;

            return ProcessApis(currentTime);
        }


        private bool ControlChannelConnected()
        {
            return _controlChannelClient?.Connection == Connection.Connected;
        }


        /// <summary>
        /// Runs login, then token update, then unreachable sites, returning early while a request
        /// is still pending (Continue) or after a step has failed.
        /// </summary>
        private ProcessResult ProcessApis(Time currentTime)
        {
            // A client that is still connecting counts as Success, so Process resets the timer but
            // does not set IsConnected.
            if (!ControlChannelConnected())
            {
                return ProcessResult.Success;
            }

            // Login waits while a claims refresh requested in Process is still outstanding.
            if (_tokenAction == TokenActions.Login && !_waitingClaimsTokenUpdate)
            {
                ProcessResult loginResult = HandleLoginRequest(this._controlChannelClient);

                // Aborted (expired entitlement token) skips the result handling but still reaches
                // the token-arrival check below.
                if(loginResult != ProcessResult.Aborted)
                {
                    if(loginResult == ProcessResult.Failed)
                    {
                        Log.Info(LogExtensions.CreateCallerLog(_debugName, "Rejected the login request."));
                    }

                    if (loginResult != ProcessResult.Success)
                    {
                        return loginResult;
                    }

                    Log.Info(LogExtensions.CreateCallerLog(_debugName, "Successfully logged in."));
                }

                // Example: a claims token that arrives between BeginLogin and the result sets the
                // flag, so the same pass goes on to send an update instead of ending at Nothing.
                if (!_hasIncomingTokenDuringRequest)
                {
                    _tokenAction = TokenActions.Nothing;
                    return loginResult;
                }

                // If we got a new token during login procedure, fall through to the next phase: symbol next in SM
                _tokenAction = TokenActions.Update;
            }

            if (_tokenAction == TokenActions.Update)
            {
                ProcessResult tokenUpdateResult = HandleUpdateTokensRequest(_controlChannelClient);

                // Aborted means there was nothing to send, and it falls through to setting
                // Nothing.
                if (tokenUpdateResult != ProcessResult.Aborted)
                {
                    if (tokenUpdateResult == ProcessResult.Failed)
                    {
                        Log.Info(LogExtensions.CreateCallerLog(_debugName, "Rejected the update-tokens request."));
                    }

                    if (tokenUpdateResult != ProcessResult.Success)
                    {
                        return tokenUpdateResult;
                    }

                    Log.Info(LogExtensions.CreateCallerLog(_debugName, "Successfully updated tokens."));

                    // If tokens changed while this update was in flight, Update is kept so the
                    // next pass sends another request.
                    if (_hasIncomingTokenDuringRequest)
                    {
                        return ProcessResult.Continue;
                    }
                }

                _tokenAction = TokenActions.Nothing;
            }

            if(_pendingUnreachableSites != null && _tokenAction == TokenActions.Nothing)
            {
                // We wait until the token actions are too because the site's state, reachable or not, has to be updated.
                if(_pendingUnreachableSites.Any())
                {
                    // Currently in grace period, wait...
                    if (_unreachableSiteTimer.TimeoutBehavior == RetryTimer.Behavior.Inactive)
                    {
                        _unreachableSiteTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
                        return ProcessResult.Success;
                    }

                    if (!_unreachableSiteTimer.HasTimedOut(currentTime))
                    {
                        return ProcessResult.Success;
                    }
                }

                // An empty list skips the wait and is sent at once; the send is not polled for a
                // result.
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Sending unreachable sites {_pendingUnreachableSites.ToQuotedArrayString()}."));
                _controlChannelClient.BeginSendUnreachableSites(_pendingUnreachableSites);

                // Cleared after sending; a NotifySitesUnreachableUpdated call during the wait
                // would already have replaced the list and lengthened the wait by its buffer.
                _pendingUnreachableSites = null;
                _unreachableSiteTimer.Reset();
            }

            return ProcessResult.Success;
        }


        /// <summary>
        /// Creates the login request once and polls it on later passes; with no claims token the
        /// handler stays null and Success is returned without sending anything.
        /// </summary>
        private ProcessResult HandleLoginRequest(IControlChannelClient controlChannelClient)
        {
            EntitlementToken entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);

            // The lifted comparison is false when the site has no entitlement token, so login then
            // goes ahead without one.
            if (entitlementToken?.TokenInfo.ExpirationTime < DateTime.Now)
            {
                Log.Warn(LogExtensions.CreateCallerLog(_debugName, $"Entitlement Token has expired. Will renew."));
                _reconnectRetryTimer.Reset();
                _tokenProvider.UpdateTokenId(entitlementToken.TokenInfo.TokenId);
                return ProcessResult.Aborted;
            }

            // ??= keeps the in-flight request across passes instead of sending a second login.
            _loginRequestHandler ??= CreateLoginRequest(controlChannelClient);

            if (_loginRequestHandler == null)
            {
                return ProcessResult.Success;
            }

            if (!_loginRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            IControlChannelRequestHandler loginRequest = _loginRequestHandler;
            // Cleared before the result is read, so the next login builds a new request.
            _loginRequestHandler = null;

            return loginRequest.GetResult() ? ProcessResult.Success : ProcessResult.Failed;
        }


        /// <summary>
        /// Returns null when there is no claims token; the device claims and entitlement token are
        /// passed as they are, possibly null.
        /// </summary>
        private IControlChannelRequestHandler CreateLoginRequest(IControlChannelClient controlChannelClient)
        {
            ClaimsToken claimsToken = _tokenProvider.ClaimsToken;
            DeviceClaimsToken deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
            EntitlementToken entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);

            if (claimsToken == null)
            {
                _loginRequestHandler = null;
                return null;
            }

            Log.Info(LogExtensions.CreateCallerLog(_debugName, "Logging in."));

            // Cleared at send time, so only tokens arriving after this request set the flag again.
            _hasIncomingTokenDuringRequest = false;
            return controlChannelClient.BeginLogin(claimsToken, deviceClaimsToken, entitlementToken);
        }


        /// <summary>
        /// Unlike login, a missing request yields Aborted, which ProcessApis treats as nothing to
        /// update.
        /// </summary>
        private ProcessResult HandleUpdateTokensRequest(IControlChannelClient controlChannelClient)
        {
            _updateTokensRequestHandler ??= CreateTokenUpdateRequest(controlChannelClient);

            if (_updateTokensRequestHandler == null)
            {
                return ProcessResult.Aborted;
            }

            if (!_updateTokensRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            IControlChannelRequestHandler updateTokensRequest = _updateTokensRequestHandler;
            _updateTokensRequestHandler = null;

            return updateTokensRequest.GetResult() ? ProcessResult.Success : ProcessResult.Failed;
        }


        private IControlChannelRequestHandler CreateTokenUpdateRequest(IControlChannelClient controlChannelClient)
        {
            // Expired tokens are sent as null; if all three are null, no request is made.
            ClaimsToken claimsToken = _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired ? _tokenProvider.ClaimsToken : null;
            DeviceClaimsToken deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
            EntitlementToken entitlementToken = _tokenProvider.EntitlementTokensValidity != TokenValidity.Expired ? _tokenProvider.GetEntitlementToken(_siteId) : null;

            if (claimsToken == null && deviceClaimsToken == null && entitlementToken == null)
            {
                _updateTokensRequestHandler = null;
                return null;
            }

            Log.Info(LogExtensions.CreateCallerLog(_debugName, "Updating tokens."));

            _hasIncomingTokenDuringRequest = false;
            return controlChannelClient.BeginUpdateTokens(claimsToken, deviceClaimsToken, entitlementToken);
        }


        /// <summary>
        /// The next token step that ProcessApis takes on the connected client.
        /// </summary>
        private enum TokenActions
        {
            Nothing = 0,
            Login = 1,
            Update = 2
        }
    }
}
