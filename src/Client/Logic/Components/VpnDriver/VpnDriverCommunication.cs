/*
 * Links the client to the VPN driver over a JSON-RPC connection (VpnRpc) and turns its incoming
 * calls and failures into events. Outgoing calls go through SendRequest and SendNotification,
 * which map transport failures to a Disconnected status plus an IOException, and remote errors to
 * OnError. Incoming calls arrive through a VpnDriverRpcService built around this instance, which
 * invokes the public Handle* methods, and those re-raise them as events. Multi-user mode is
 * decided once in the constructor from the SslWrapper shim, and when it is on, an address mapping
 * is added after each deploy and removed on undeploy, close or disconnect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Base.Extensions;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service.Interfaces;
using Shared.Ssl;
using Shared.Utility;
using Shared.Utility.Json;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver;

public class VpnDriverCommunication
{
    public delegate void PauseOrResumeDelegate(bool pause);
    public delegate void NetworkIdleStatusDelegate(uint secondsIdle);

    /// <summary>
    /// Fixed at construction; when false, every multi-user mapping call is skipped.
    /// </summary>
    private readonly bool _isMultiClient;
    private readonly VpnRpc _rpc;

    public event ErrorDelegate? OnError;
    public event SiteStatusChangedDelegate? OnSiteStatusChanged;
    public event CommunicationStatusChangedDelegate? OnStatusChanged;
    public event ControlChannelMessageReceivedDelegate? OnSendToMessageReceived;
    public event ControlChannelErrorReceivedDelegate? OnSendToErrorReceived;
    public event PauseOrResumeDelegate? OnPauseOrResumeReceived;
    public event NetworkIdleStatusDelegate? OnNetworkIdleStatusReceived;

    public VpnDriverCommunication(ITextCommunicationFactory vpnDriverCommunicationFactory)
    {
        _rpc = new VpnRpc(new VpnDriverRpcService(this), vpnDriverCommunicationFactory);
        // A drop detected by the RPC layer goes through the same path as a local close:
        // Disconnected status and mapping removal.
        _rpc.OnDisconnected += HandleDisconnect;


        // OK turns multi-user mode on; NO_DLL means no multi-user install and silently stays
        // single-user; any other result also stays single-user but is logged with its code.
        var mumRes =  SslWrapper.shim_mum_enable();
        switch (mumRes)
        {
            case SslWrapper.ShimMumResult.OK:
                _isMultiClient = true;
                Log.Info("Multi-user mode enabled");
            break;
            case SslWrapper.ShimMumResult.NO_DLL:
                _isMultiClient = false;
                break;
            default:
                _isMultiClient = false;
                Log.Warn($"Multi-user install found, but filter failed to load, error={mumRes}");
                    break;
        }
    }

    public void HandlePauseResume(bool pause)
    {
        var pauseResumeString = pause ? "Pause" : "Resume";
        Log.Info($"'{pauseResumeString}' received from the driver.");
        OnPauseOrResumeReceived?.Invoke(pause);
    }

    public void HandleNetworkIdleStatus(uint secondsIdle)
    {
        Log.Debug($"Network being idle for {secondsIdle} seconds received from the driver.");
        OnNetworkIdleStatusReceived?.Invoke(secondsIdle);
    }

    public void Connect()
    {
        _rpc.Connect();
        // Connected is reported before the hello is sent; if the hello fails, HandleDisconnect
        // follows with Disconnected, and the failure is only logged.
        SetStatus(VpnDriverCommunicationStatus.Connected);

        HandleHello();
    }

    void MumRemoveMapping()
    {
        if (_isMultiClient)
        {
            Log.Info("Removing multi-user mapping");
            SslWrapper.shim_mum_remove_mapping();
        }
    }

    void MumAddMapping(string? ip)
    {
        if (_isMultiClient)
        {
            if (ip != null)
            {
                Log.Info($"Adding multi-user mapping for {ip}");
                SslWrapper.shim_mum_add_mapping(ip);
            }
        }
    }

    public void Close()
    {
        // Listeners see Disconnected before the RPC link closes; mapping removal runs both inside
        // HandleDisconnect and again after the close.
        HandleDisconnect();

        _rpc.Close();
        MumRemoveMapping();
    }

    public void Deploy(SiteConfig siteConfig)
    {
        Log.Trace("deploy");
        SendRequest("deploy", siteConfig);
        // Runs only after the request succeeds, since SendRequest throws on failure; the first
        // site's allocated IPv4 is the one mapped, and a null address adds nothing.
        MumAddMapping(siteConfig.Sites[0].AllocatedIpv4);
    }

    public void UnDeploy()
    {
        Log.Trace("undeploy");
        // Sent as a notification, so no reply or remote error comes back; the mapping is removed
        // right after it is sent.
        SendNotification("undeploy", null);
        MumRemoveMapping();
    }

    public void Disconnect(DisconnectedGateway disconnectedGateway)
    {
        Log.Trace("disconnect");
        SendNotification("disconnect", disconnectedGateway);
    }

    public void SetLogLevel(LogLevel logLevel)
    {
        Log.Trace("setloglevel");
        var logLevelString = logLevel.ToString();
        // The driver answers with an integer status and anything other than 0 counts as failure. A
        // remote error is reported through OnError and yields the default 0.
        var result = SendRequest<int>("setloglevel", logLevelString);
        if (result != 0)
        {
            throw new OperationFailedException("Couldn't set loglevel");
        }
    }
    public void LogExtraInfo()
    {
        Log.Trace("log-extra-info");
        try
        {
            // Limited to 1000 ms, and every failure, including a disconnect raised by SendRequest,
            // is logged and swallowed.
            SendRequest("log-extra-info", null, 1000);
        }
        catch (Exception)
        {
            Log.Warn("Failed to request logging of extra information.");
            // Ignore exception since it's very unlikely to help by retrying.
        }
    }

    // Private

    private void HandleDisconnect()
    {
        // Raising Disconnected synchronously lets VpnDriver clear Connected and its remembered
        // config before the caller sees the exception.
        SetStatus(VpnDriverCommunicationStatus.Disconnected);
        MumRemoveMapping();
    }

    private void SetStatus(VpnDriverCommunicationStatus status)
    {
        NotifyOnStatusChanged(status);
    }

    private void SendNotification(string method, object? parameter)
    {
        try
        {
            // Transport failures become a Disconnected status and an IOException that keeps only
            // the original message; other exception types pass through unchanged.
            _rpc.Notification(method, parameter);
        }
        catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
        {
            HandleDisconnect();
            throw new IOException(e.Message);
        }
    }

    private void SendRequest(string method, object? parameters, int? timeoutMilliseconds = null)
    {
        try
        {
            _rpc.Request(method, parameters, timeoutMilliseconds);
        }
        catch (AggregateException e) when (e.InnerException is RemoteInvocationException remoteInvocationException)
        {
            HandleError((VpnErrorCode)remoteInvocationException.ErrorCode, remoteInvocationException.Message);
            throw new RpcException(new RpcError {
                Code = remoteInvocationException.ErrorCode,
                Message = remoteInvocationException.Message
            });
        }
        catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
        {
            // A transport failure closes the RPC link before reporting Disconnected, unlike the
            // notification path, which leaves closing to the caller.
            _rpc?.Close();
            HandleDisconnect();
            throw new IOException(e.Message);
        }
    }

    private T? SendRequest<T>(string method, params object[] parameters)
    {
        T? result;
        try
        {
            result = _rpc.Request<T>(method, parameters);
        }
        catch (RemoteInvocationException remoteInvocationException)
        {
            HandleError((VpnErrorCode)remoteInvocationException.ErrorCode, remoteInvocationException.Message);
            return default;
        }
        catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
        {
            HandleDisconnect();
            throw new IOException(e.Message);
        }
        return result;
    }

    #region Incoming requests and notifications

    // These methods are called by the RPC framework based on the convention of using
    // same name for Server Methods as Notification and vice verse
    // https://github.com/Microsoft/vs-streamjsonrpc/blob/master/doc/dynamicproxy.md.

    public void HandleOnLogDelegate(string logMessage)
    {
        Log.Debug("Log:" + logMessage);
    }

    public void HandleError(VpnErrorCode vpnErrorCode, string message)
    {
        OnError?.Invoke(vpnErrorCode, message);
    }

    public void HandleOnStatusDelegate(Dictionary<string, SiteStatus> sites, string? ip4, string? ip6)
    {
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"OnStatus: '{sites.ToJson()}'");
        }
        // The raw id-to-status dictionary is wrapped in a Sites value before being passed on.
        NotifyOnSiteStatusesChanged(new Sites.Types.Sites(sites), ip4, ip6);
    }

    #region Control channel

    public void SendToMessage(VpnDriverControlChannelMessageContract contract)
    {
        if (Log.IsTraceEnabled) // ToJson computing cost anyway
        {
            Log.Trace($"'{contract.ToJson()}'");
        }
        // The id the caller set on the contract is replaced with a fixed value before sending.
        contract.Id = "staticid";
        SendNotification("send-to", contract);
    }

    public void HandleOnSendToMessage(string id, string siteId, object message)
    {
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"'{id}', '{siteId}', '{message.ToJson()}'");
        }
        // The message id is only logged; subscribers receive just the site id and payload.
        OnSendToMessageReceived?.Invoke(siteId, message);
    }

    public void HandleOnSendToError(string id, string siteId)
    {
        Log.Debug($"'{id}', '{siteId}'");
        OnSendToErrorReceived?.Invoke(siteId);
    }
    #endregion

    #endregion

    #region Outgoing requests

    public void HandleHello()
    {
        try
        {
            SendNotification("hello", null);
        }
        catch (IOException e)
        {
            Log.Warn($"Unable to send notification '{e.Message}'");
        }
    }

    #endregion

    #region Notify handlers

    private void NotifyOnSiteStatusesChanged(Sites.Types.Sites statuses, string? ip4, string? ip6)
    {
        OnSiteStatusChanged?.Invoke(statuses, ip4, ip6);
    }

    private void NotifyOnStatusChanged(VpnDriverCommunicationStatus status)
    {
        OnStatusChanged?.Invoke(status);
    }

    #endregion
}
