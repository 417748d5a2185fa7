/*
 * Wraps a StreamJsonRpc connection to a gateway and sends login, token-update and
 * unreachable-sites requests as parameter objects stamped with the API version. Each request
 * returns a handler at once, and the RPC outcome reaches it later from a thread-pool continuation.
 * Faults are mapped from the gateway's numeric error codes to typed exceptions. The last claims
 * and entitlement token ids are kept so those exceptions can carry a token id. Connection starts
 * as Connected and becomes Disconnected when the RPC reports a disconnect or when Dispose runs.
 */
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;

using StreamJsonRpc;

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelClient : IControlChannelClient
{
    private readonly JsonRpc _rpc;
    private readonly int _apiVersion;
    private readonly string _debugName;

    /// <summary>
    /// Set by BeginLogin, and by BeginUpdateTokens when it is given a claims token. It is read only
    /// when building token exceptions, so it holds the id sent most recently, not necessarily the
    /// id of the request that failed.
    /// </summary>
    private string _claimsTokenId;
    private string _entitlementTokenId;

    /// <summary>
    /// The rpc is assumed to be connected already. Subscribing here keeps Connection in step with
    /// the rpc's own Disconnected event.
    /// </summary>
    public ControlChannelClient(JsonRpc rpc, int apiVersion, string debugName)
    {
        Connection = Interfaces.Connection.Connected;
        _apiVersion = apiVersion;
        _debugName = debugName;

        _rpc = rpc;
        _rpc.Disconnected += HandleDisconnect;
    }

    public Interfaces.Connection Connection { get; private set; }

    public void Dispose()
    {
        // Unsubscribing before disposal keeps any Disconnected raised while disposing away from
        // HandleDisconnect, so the manual call below runs it exactly once.
        _rpc.Disconnected -= HandleDisconnect;
        _rpc.Dispose();

        // Do not rely on JsonRpc.Disconnected at this point
        // Fire the event in your code manually
        HandleDisconnect(null, null);
    }

    /// <summary>
    /// claimsToken and entitlementToken are dereferenced, so they must be non-null.
    /// deviceClaimsToken is optional and goes through TokenParser only when present.
    /// </summary>
    public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken,
        EntitlementToken entitlementToken)
    {
        Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Begin login request with '{claimsToken.Info.TokenId}'."));

        _claimsTokenId = claimsToken.Info.TokenId;
        _entitlementTokenId = entitlementToken.TokenInfo.TokenId;

        var contract = new AuthTokenContract
            {
                ClaimsToken = claimsToken.Token,
                UntrustedClaimsToken =
                    deviceClaimsToken == null ? null : TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
                EntitlementToken = entitlementToken.Raw
            };
        return BeginRequest<bool>("login", contract);
    }

    /// <summary>
    /// Any token may be null. A null token is sent as null and leaves its remembered id unchanged,
    /// so a later rejection still reports the previous id.
    /// </summary>
    public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken,
        EntitlementToken entitlementToken)
    {
        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Begin update-tokens request."));

        if (claimsToken is not null)
        {
            _claimsTokenId = claimsToken.Info.TokenId;
        }

        if (entitlementToken is not null)
        {
            _entitlementTokenId = entitlementToken.TokenInfo.TokenId;
        }

        var contract = new AuthTokenContract
            {
                ClaimsToken = claimsToken?.Token,
                UntrustedClaimsToken =
                    deviceClaimsToken == null ? null : TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
                EntitlementToken = entitlementToken?.Raw
            };
        return BeginRequest<bool>("update-tokens", contract);
    }

    /// <summary>
    /// The returned handler is discarded, so the caller cannot observe this request's outcome.
    /// </summary>
    public void BeginSendUnreachableSites(IEnumerable<string> siteNames)
    {
        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Begin send unreachable sites request."));
        UnreachableSitesContract contract = new() { Sites = siteNames };
        BeginRequest<bool>("unreachable-sites", contract);
    }

    /// <summary>
    /// Version is written onto the caller's contract object. The invoke is not awaited. The
    /// continuation uses CancellationToken.None and the default scheduler, so it runs for success,
    /// fault and cancellation alike. T only types the RPC call; every outcome is reported as an
    /// AsyncRequestResult&lt;bool&gt;.
    /// </summary>
    private ControlChannelRequestHandler BeginRequest<T>(string method, IGatewayContract data)
    {
        data.Version = _apiVersion;

        var requestState = new ControlChannelRequestHandler(_debugName);
        // Disposed when the request completes, so its timeout stays armed until then.
        var cts = CommunicationHelper.GetTimeoutTokenSource();
        _rpc.InvokeWithParameterObjectAsync<T>(method, data, cts.Token).ContinueWith(task =>
        {
            cts.Dispose();
            Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Request '{method}' completed."));
            if (task.IsFaulted)
            {
                // Faulted tasks wrap their error in an AggregateException, so the first inner
                // exception is mapped when there is one.
                var error = task.Exception.InnerException ?? task.Exception;
                requestState.CreateRequest()(new AsyncRequestResult<bool>(
                        false,
                        ConvertFromErrorCode(error)),
                    method);
            }
            else if (task.IsCanceled)
            {
                // Cancellation, for example when the timeout token fires, is reported as an
                // IOException, the same as a lost connection in ConvertFromErrorCode.
                requestState.CreateRequest()(new AsyncRequestResult<bool>(false, new IOException()), method);
            }
            else
            {
                requestState.CreateRequest()(new AsyncRequestResult<bool>(true, null), method);
            }
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);

        return requestState;
    }

    /// <summary>
    /// An RpcException supplies RpcError.Code and a RemoteInvocationException supplies ErrorCode;
    /// both are cast to the enum below. A ConnectionLostException becomes an IOException, and any
    /// other exception yields null.
    /// </summary>
    private Exception ConvertFromErrorCode(Exception e)
    {
        return e is RpcException
            ? ConvertFromErrorCode((ControlChannelErrorCodes)((RpcException)e).RpcError.Code, e)
            : e is RemoteInvocationException
                ? ConvertFromErrorCode((ControlChannelErrorCodes)((RemoteInvocationException)e).ErrorCode, e)
                : e is ConnectionLostException ? new IOException() : null;
    }

    /// <summary>
    /// A code with no enum member, such as 42 or -1, falls through to default, as does
    /// InvalidMessage. For example, code 5 is ClaimsTokenExpired and yields
    /// NewClaimsTokenRequiredException with the stored claims token id.
    /// </summary>
    private Exception ConvertFromErrorCode(ControlChannelErrorCodes code, Exception e)
    {
        switch (code)
        {
            case ControlChannelErrorCodes.NoSession:
                return new SessionNotFoundException();
            case ControlChannelErrorCodes.ClaimsTokenInvalid:
                return new ClaimsTokenInvalidException(code.ToString(), e, _claimsTokenId);
            case ControlChannelErrorCodes.ClaimsTokenExpired:
            case ControlChannelErrorCodes.ClaimsTokenRevoked:
                return new NewClaimsTokenRequiredException(code.ToString(), e, _claimsTokenId);
            case ControlChannelErrorCodes.EntitlementTokenInvalid:
            case ControlChannelErrorCodes.EntitlementTokenExpired:
            case ControlChannelErrorCodes.EntitlementTokenRevoked:
                return new NewEntitlementTokenRequiredException(code.ToString(), e, _entitlementTokenId);
            case ControlChannelErrorCodes.UntrustedClaimsTokenInvalid:
                Log.Warn(LogExtensions.CreateCallerLog(_debugName, "Gateway did not accept the device claims."));
                return new InvalidDeviceClaimsException(code.ToString(), e);
            case ControlChannelErrorCodes.ServerError:
                return new OperationFailedException(LogExtensions.CreateCallerLog(_debugName, $"Internal Server Error on gateway. {e.Message}."), e);
            default:
                return new OperationFailedException(LogExtensions.CreateCallerLog(_debugName, $"Something is not right. {e.Message}."), e);
        }
    }

    /// <summary>
    /// Values are positional, from NoSession = 0 to UntrustedClaimsTokenInvalid = 9. Reordering or
    /// inserting a member changes which gateway code maps to which exception.
    /// </summary>
    private enum ControlChannelErrorCodes
    {
        NoSession,
        ServerError,
        InvalidMessage,
        ClaimsTokenInvalid,
        EntitlementTokenInvalid,
        ClaimsTokenExpired,
        EntitlementTokenExpired,
        EntitlementTokenRevoked,
        ClaimsTokenRevoked,
        UntrustedClaimsTokenInvalid
    }

    /// <summary>
    /// args is null only when called from Dispose, which skips the reason log. A StreamError
    /// disconnect is logged at debug level and any other reason as a warning.
    /// </summary>
    private void HandleDisconnect(object sender, JsonRpcDisconnectedEventArgs args)
    {
        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Control channel is disconnected."));

        if (args is not null)
        {
            string log = $"Lost JSON-RPC connection: '{args.Description}' ('{args.Reason}')";
            if (args.Reason == DisconnectedReason.StreamError) Log.Debug(log);
            else Log.Warn(log);
        }

        Connection = Interfaces.Connection.Disconnected;
    }
}
