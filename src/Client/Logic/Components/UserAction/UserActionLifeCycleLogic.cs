using System.Collections.Concurrent;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Life cycle of the prompts of a signed-in session: consumables (messages, remedies, renewals...)
/// go to the registered handlers, which post prompts to the action center; answered prompts go
/// back to the handler that posted them.
/// </summary>
public class UserActionLifeCycleLogic : IRemedyConsumer, IUserActionInteractionProvider, IDisposable
{
    private readonly IActionCenterSession _actionCenter;
    private readonly List<UserActionLifeCycleHandler> _handlers = new();
    /// <summary>
    /// Gateways post remedies from their own threads while the session loop processes answers.
    /// </summary>
    private readonly ConcurrentDictionary<IUserAction, UserActionLifeCycleHandler> _requests = new();
    private bool _otpCalled;

    public UserActionLifeCycleLogic(IActionCenterSession actionCenter, ControllerApi controllerApi, LoginData loginData)
    {
        _actionCenter = actionCenter;
        _handlers.Add(new DisplayMessageRemedyHandler(this));
        _handlers.Add(new OtpHandler(this, actionCenter, controllerApi, loginData.IdentityProvider));
        _handlers.Add(new ReauthenticationHandler(this, actionCenter, controllerApi, loginData));
        _handlers.Add(new UpdateClientHandler(this));
        _handlers.Add(new SessionPromptHandler(this));
    }

    /// <summary>
    /// Seed for on-boarding a second factor, as the controller reported it; null when none.
    /// </summary>
    public IOtpSeed? OtpSeed { get; set; }

    /// <summary>
    /// Input the UI should focus on the on-boarding prompt.
    /// </summary>
    public string? Focus { get; set; }

    /// <summary>
    /// Token renewals the gateways asked for and that wait for ControllerLogic's result.
    /// </summary>
    public List<IConsumable> TokenRenewalRequests { get; } = new();

    /// <summary>
    /// The handler of the identity provider's second-factor remedies; isLogin is false for a
    /// signed-in session.
    /// </summary>
    public ProviderHandler CreateProviderHandler(IdentityProvider? identityProvider, bool isLogin) => new(identityProvider);

    public async Task ConsumeAsync(IConsumable consumable)
    {
        var props = new ConsumableProperties();
        foreach (var handler in _handlers.ToList())
        {
            await handler.ConsumeAsync(consumable, props);
        }
    }

    /// <summary>
    /// The list is emptied, so the same consumables are not posted again at the next sign-in.
    /// </summary>
    public async Task ConsumeAsync(List<IConsumable> consumables)
    {
        var pending = consumables.ToList();
        consumables.Clear();
        foreach (var consumable in pending)
        {
            await ConsumeAsync(consumable);
        }
    }

    public async Task ProcessAsync()
    {
        var answered = _requests.Where(request => request.Key is Ui.Action { State: ActionState.Submitted }).ToList();
        foreach (var (action, handler) in answered)
        {
            await handler.ProcessAsync(action);
        }
    }

    public void RequestAction(IUserAction action, UserActionLifeCycleHandler handler)
    {
        _requests[action] = handler;
        _actionCenter.RequestNewInput(action);
    }

    public void RemoveRequest(IUserAction action)
    {
        _requests.TryRemove(action, out _);
        _actionCenter.RemoveRequest(action);
    }

    public void RemoveRequests(Type actionType)
    {
        foreach (var action in _requests.Keys.Where(actionType.IsInstanceOfType).ToList())
        {
            RemoveRequest(action);
        }
    }

    /// <summary>
    /// ControllerLogic's answer to the waiting renewals: renewed (true), failed (false) or waiting for
    /// the second factor (null); each request is answered once.
    /// </summary>
    public void TokenRenewalResult(bool? success)
    {
        Log.Info($"Token renewal {(success == null ? "waits for the second factor" : success.Value ? "succeeded" : "failed")}" +
                 $" for {TokenRenewalRequests.Count} request(s).");
        TokenRenewalRequests.Clear();
    }

    public void ResetOtpCalled() => _otpCalled = false;

    public void Dispose()
    {
        Log.Debug($"Removing {_requests.Count} pending user actions");
        _handlers.OfType<IDisposable>().ToList().ForEach(handler => handler.Dispose());
        foreach (var action in _requests.Keys.ToList())
        {
            _requests.TryRemove(action, out _);
            _actionCenter.RemoveRequest(action, true);
        }
    }
}
