/*
 * Owns at most one JSON-RPC connection to the VPN driver. Connect builds it on a stream from the
 * communication factory, with VpnDriverRpcService as the call target, and starts listening. Close
 * tears it down, and a disconnect raised by the open connection is re-raised as OnDisconnected.
 * Every method that reads or replaces _rpc does so under _threadLock, so connecting, closing and
 * sending never overlap. Notifications are sent without waiting for them to finish, while requests
 * block the caller until a reply or a timeout.
 */
using System;
using Shared.Communication.Rpc.Factory;
using StreamJsonRpc;
using Microsoft.VisualStudio.Threading;
using Shared.Base.Stream.Interfaces;
using Shared.Communication;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnRpc
    {
        private readonly VpnDriverRpcService _service;
        private readonly ITextCommunicationFactory _vpnDriverCommunicationFactory;
        private JsonRpc _rpc;
        private readonly object _threadLock;

        public VpnRpc(VpnDriverRpcService service, ITextCommunicationFactory vpnDriverCommunicationFactory)
        {
            _service = service;
            _vpnDriverCommunicationFactory = vpnDriverCommunicationFactory;
            _threadLock = new object();
        }

        public void Close()
        {
            lock (_threadLock)
            {
                if (_rpc == null)
                {
                    Log.Warn("RPC not started");
                    return;
                }
                // The handler is removed first, so a deliberate close is not reported through
                // OnDisconnected.
                _rpc.Disconnected -= RpcOnDisconnected;
                _rpc.Dispose();
                _rpc = null;
            }
        }

        public void Connect()
        {
            lock (_threadLock)
            {
                if (_rpc != null)
                {
                    Log.Debug("RPC already started");
                    // Close takes the same lock again; C# locks are reentrant on one thread, so
                    // this does not deadlock.
                    Close();
                    _rpc = null;
                }

                try
                {
                    var vpnCommunication = _vpnDriverCommunicationFactory.Create();
                    _rpc = JsonRpcFactory.CreateJsonRpc(vpnCommunication, "VpnRpc", _service);
                    _rpc.Disconnected += RpcOnDisconnected;
                    _rpc.StartListening();
                }
                catch (InvalidOperationException e)
                {
                    // Every failure while building or starting the connection is rethrown as an
                    // IOException, so callers see one exception type.
                    throw new System.IO.IOException(e.Message, e);
                }
                catch (Exception e)
                {
                    throw new System.IO.IOException(e.Message, e);
                }
            }
        }

        private void RpcOnDisconnected(object sender, JsonRpcDisconnectedEventArgs e)
        {
            OnDisconnected?.Invoke();
        }

        public void Notification(string method, object parameter)
        {
            lock (_threadLock)
            {
                if (parameter == null)
                {
                    // With no parameter, the notification is sent without arguments. When no
                    // connection exists it is silently skipped, and the returned task is not
                    // awaited.
                    _rpc?.NotifyAsync(method);
                }
                else
                {
                    _rpc?.NotifyWithParameterObjectAsync(method, parameter);
                }
            }
        }

        public void Request(string method, object parameters, int? timeoutMilliseconds)
        {
            lock (_threadLock)
            {
                using var timeoutTokenSource = CommunicationHelper.GetTimeoutTokenSource(timeoutMilliseconds);
                // The same token bounds both the call and the wait, so the caller is released when
                // the timeout expires. Nothing is sent when no connection exists.
                _rpc?.InvokeWithParameterObjectAsync(method, parameters, timeoutTokenSource.Token).Wait(timeoutTokenSource.Token);
            }
        }

        public T Request<T>(string method, object parameters)
        {
            lock (_threadLock)
            {
                using var tokenSource = CommunicationHelper.GetTimeoutTokenSource(null);
                // Blocks on Result while holding the lock, so other calls on this object wait
                // until the reply arrives.
                return _rpc.InvokeWithParameterObjectAsync<T>(method, parameters, tokenSource.Token).Result;
            }
        }

        public event DisconnectedDelegate OnDisconnected;

        public delegate void DisconnectedDelegate();
    }
}
