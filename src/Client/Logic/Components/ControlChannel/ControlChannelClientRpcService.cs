/*
 * Routes JSON-RPC calls received on the control channel to an IControlChannelRemedyEvents receiver
 * passed in through the primary constructor. Most handlers take the raw params as one JsonNode and
 * turn it into a contract type with ConvertToContract. They log it at debug level, build a domain
 * record such as a remedy, token, session or gateway relay, and hand it to the matching receiver
 * method. The one-of handler fans a grouped list of actions out to the same receiver methods,
 * tagging each with the group id. Null contracts and log-collection failures are turned into
 * RemoteInvocationException so the caller gets a JSON-RPC error response.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using Shared.Utility.Json;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// JsonRpc2 methods implementation for `control-channel` clients.
/// Each public method defined here represent a <c>rpc-Method</c> that
/// a client can invoke.
///
/// <c>(Remote call *JsonRpc2.Method*)</c>
/// <code>{
///   "jsonrpc": "2.0",
///   "method": "foobar",
///   "params": [1, 2, 4],
///   "id": "1"
/// }</code>
///
/// Methods follow the convention of
/// <see href="https://code.visualstudio.com/api/language-extensions/language-server-extension-guide">JsonRpc2</see>
/// and have the standard number.
/// </summary>
[SuppressMessage("Performance", "CA1822:Mark members as static")]
#pragma warning disable CA1822
public class ControlChannelClientRpcService(IControlChannelRemedyEvents receiver)
#pragma warning restore CA1822
{
    /// <summary>
    /// Handle display message from end-user.
    /// </summary>
    [JsonRpcMethod("display-message", UseSingleObjectParameterDeserialization = true)]
    public async Task DisplayMessageAsync(JsonNode node)
    {
        // A direct display-message call carries no group id, unlike the same action arriving
        // through RemedyActionsOneOfAsync.
        DisplayMessageContract contract = ConvertToContract<DisplayMessageContract>(node);
        Log.Debug($"Display Message '{contract.Message}'");
        await receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(contract.Message, contract.ActionIdentifier));
    }

    /// <summary>
    /// Handle a OTP Authentication request from end-user.
    /// </summary>
    [JsonRpcMethod("otp-authentication", UseSingleObjectParameterDeserialization = true)]
    public async Task OtpAuthenticationAsync(JsonNode node)
    {
        RemedyContract contract = ConvertToContract<RemedyContract>(node);
        Log.Debug($"On Otp '{contract.ProviderId}'");

        // The OTP path wraps ProviderId in new Guid(...) before building the properties, while the
        // password path passes ProviderId to RemedyProperties unchanged.
        await receiver.HandleOtpAsync(new RemedyOtp(
            contract.Message,
            new RemedyProperties(contract.ClaimSuffix, new Guid(contract.ProviderId), ParseRemedyName(contract)),
            contract.ActionIdentifier)
        );
    }

    /// <summary>
    /// Handle a Password Authentication request from end-user.
    /// </summary>
    [JsonRpcMethod("password-authentication", UseSingleObjectParameterDeserialization = true)]
    public async Task PasswordAuthenticationAsync(JsonNode node)
    {
        RemedyContract contract = ConvertToContract<RemedyContract>(node);
        Log.Debug($"On EnterPassword '{contract.Message}'");

        // The name shown with the remedy comes from ParseRemedyName, so Name wins over DisplayName
        // when it is non-empty.
        await receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(
            contract.Message,
            new RemedyProperties(contract.ClaimSuffix, contract.ProviderId, ParseRemedyName(contract)),
            contract.ActionIdentifier)
        );
    }

    /// <summary>
    /// Handle a Reason request from end-user.
    /// </summary>
    [JsonRpcMethod("reason", UseSingleObjectParameterDeserialization = true)]
    public async Task ReasonAsync(JsonNode node)
    {
        RemedyContract contract = ConvertToContract<RemedyContract>(node);
        Log.Debug($"On Reason '{contract.Message}'");

        // Reason remedies carry no provider, so Guid.Empty fills the provider slot.
        await receiver.HandleReasonAsync(new RemedyReason(
            contract.Message,
            new RemedyProperties(contract.ClaimSuffix, Guid.Empty, ParseRemedyName(contract)),
            contract.ActionIdentifier)
        );
    }

    /// <summary>
    /// Handle a gateway config relay contract.
    /// </summary>
    [JsonRpcMethod("gateway-config-relay", UseSingleObjectParameterDeserialization = true)]
    public void GatewayConfigRelay(JsonNode node)
    {
        // This handler is synchronous, so the JSON-RPC reply is produced only after
        // HandleGatewayConfigRelay returns.
        GatewayConfigRelayContract contract = ConvertToContract<GatewayConfigRelayContract>(node);
        Log.Debug($"Received gateway config relay with '{contract.Gateways.Count}' gateways");
        receiver.HandleGatewayConfigRelay(new GatewayConfigRelay(contract.Gateways));
    }

    /// <summary>
    /// Handle a remedy actions one-of contract.
    /// </summary>
    [JsonRpcMethod("remedy-actions-one-of", UseSingleObjectParameterDeserialization = true)]
    public async Task RemedyActionsOneOfAsync(JsonNode node)
    {
        OneOfContract contract = ConvertToContract<OneOfContract>(node);
        Log.Debug($"Received one-of with groupId: '{contract.GroupId}', actionCount: {contract.Actions.Count}");
        // Actions are handled one at a time in list order, and each receiver call is awaited
        // before the next action starts.
        foreach (RemedyContract action in contract.Actions)
        {
            // An action whose Type matches none of the four cases is skipped without logging or
            // error.
            switch (action.Type)
            {
                case "display-message":
                    await receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(action.Message, action.ActionIdentifier, contract.GroupId));
                    break;
                case "otp-authentication":
                    // In the one-of path the remedy name is the group's DisplayName rather than
                    // the action's Name or DisplayName.
                    await receiver.HandleOtpAsync(new RemedyOtp(
                        action.Message,
                        new RemedyProperties(action.ClaimSuffix, new Guid(action.ProviderId), contract.DisplayName),
                        action.ActionIdentifier,
                        contract.GroupId)
                    );
                    break;
                case "password-authentication":
                    await receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(
                        action.Message,
                        new RemedyProperties(action.ClaimSuffix, action.ProviderId, contract.DisplayName),
                        action.ActionIdentifier,
                        contract.GroupId)
                    );
                    break;
                case "reason":
                    await receiver.HandleReasonAsync(new RemedyReason(
                        action.Message,
                        new RemedyProperties(action.ClaimSuffix, Guid.Empty, contract.DisplayName),
                        action.ActionIdentifier,
                        contract.GroupId)
                    );
                    break;
            }
        }
    }

    /// <summary>
    /// Handle a Token renewal notification.
    /// </summary>
    [JsonRpcMethod("token-renewal-notification", UseSingleObjectParameterDeserialization = true)]
    public void TokenRenewalNotification(JsonNode node)
    {
        // TimeLeft is passed through as received; no range check is made here.
        TokenRenewalNotificationContract contract = ConvertToContract<TokenRenewalNotificationContract>(node);
        Log.Debug($"On Token renewal notification '{contract.Id}'");
        receiver.HandleTokenRenewal(new TokenRenewal(contract.Id, contract.TimeLeft));
    }

    /// <summary>
    /// Handle a Token revocation notification.
    /// </summary>
    [JsonRpcMethod("token-revocation", UseSingleObjectParameterDeserialization = true)]
    public void TokenRevocation(JsonNode node)
    {
        // A revocation carries a Reason in addition to the Id and TimeLeft sent on renewal.
        TokenRevocationContract contract = ConvertToContract<TokenRevocationContract>(node);
        Log.Debug($"On Token revocation notification '{contract.Id}'");
        receiver.HandleTokenRevocation(new TokenRevocation(contract.Id, contract.Reason, contract.TimeLeft));
    }

    /// <summary>
    /// Handle a Session removed notification.
    /// </summary>
    [JsonRpcMethod("session-removed", UseSingleObjectParameterDeserialization = true)]
    public void SessionRemoved(JsonNode node)
    {
        // Only the reason string from the contract reaches the receiver.
        SessionRemovedContract contract = ConvertToContract<SessionRemovedContract>(node);
        Log.Debug($"On Session removed notification '{contract.Reason}'");
        receiver.HandleSessionRemoved(new SessionRemoved(contract.Reason));
    }

    /// <summary>
    /// Handle an Apps update notification.
    /// </summary>
    [JsonRpcMethod("app-update")]
    public void AppUpdate(Dictionary<string, AppContract> apps)
    {
        // The guard keeps the ToJson serialization of the whole dictionary from running unless
        // debug logging is enabled.
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"On Apps Update notification '{apps.ToJson()}'");
        }

        // Without UseSingleObjectParameterDeserialization, StreamJsonRpc binds the request params
        // to the apps parameter under its normal rules, so this method skips ConvertToContract and
        // its null check.
        receiver.HandleAppUpdate(new AppsContract
        {
            Apps = apps
        });
    }

    /// <summary>
    /// Handle an SendLogs notification.
    /// </summary>
    [JsonRpcMethod("send-logs", UseSingleObjectParameterDeserialization = true)]
    public void SendLogs(JsonNode node)
    {
        // The raw node is logged before conversion, so a payload that later fails
        // ConvertToContract still appears in the debug log.
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"On Send Logs notification '{node.ToJson()}'");
        }

        SendLogsContract contract = ConvertToContract<SendLogsContract>(node);

        // Exceptions from HandleSendLogs are mapped to JSON-RPC errors. The
        // NotImplementedException catch must stay ahead of the general Exception catch, or it
        // would never be reached.
        try
        {
            receiver.HandleSendLogs(contract.Id, contract.Hostname);
        }
        catch (NotImplementedException)
        {
            // Code -33000 marks an unsupported operation and is kept apart from the general
            // failure code -32000 used below.
            throw new RemoteInvocationException("Log collection is not supported on this Client.", -33000, null);
        }
        catch (Exception ex)
        {
            Log.Error("Failed to collect logs. " + ex);
            // The full exception goes only to the local log; the remote caller receives just
            // ex.Message.
            throw new RemoteInvocationException("Failed to collect logs. " + ex.Message, -32000, null);
        }
    }

    /// <summary>
    /// Returns Name when it is non-empty, otherwise DisplayName, which may itself be null. For
    /// example, Name "" with DisplayName "Corp SSO" yields "Corp SSO".
    /// </summary>
    private static string? ParseRemedyName(RemedyContract contract)
    {
        return !string.IsNullOrEmpty(contract.Name) ? contract.Name : contract.DisplayName;
    }

    private static T ConvertToContract<T>(JsonNode node)
    {
        // Deserialize<T> is called without custom options, so property names must match the
        // contract's own JSON mapping.
        var value = node.Deserialize<T>();

        // A null result, such as when the params are the JSON literal null, falls through to the
        // error below.
        if (value != null)
        {
            return value;
        }

        Log.Warn("Failed to convert control channel contract.");
        // -32600 is the JSON-RPC 2.0 "Invalid Request" code; every handler that calls this stops
        // here before touching the receiver.
        throw new RemoteInvocationException("Invalid request", -32600, null);
    }
}
