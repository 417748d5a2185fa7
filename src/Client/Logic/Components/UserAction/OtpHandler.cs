/*
 * Turns OTP remedies and second-factor renewals into OtpAction prompts, fetches a seed for each,
 * and has the controller check the user's answers. ConsumeAsync builds and posts the prompt;
 * ProcessAsync takes each submission, either driving the shared FIDO2 handler or re-posting the
 * prompt and validating on a background task. A failure puts an error on the prompt and posts it
 * again, with a fresh seed for single-use challenges; success removes it, and a renewal hands its
 * new claims token on. Only one key prompt is tracked at a time, in _fido2Action.
 */
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Asks a signed-in user for the second factor: for a gateway's OTP remedy, whose answer the controller
/// checks for the remedy's claim, and for a renewal whose second factor has expired, answered as at
/// sign-in. A code is sent as given, a push waits for the user's approval and a security key answers
/// the controller's challenge; the check runs in the background.
/// </summary>
public sealed class OtpHandler : UserActionLifeCycleHandler, IDisposable
{
    private readonly IActionCenterSession _actionCenter;
    private readonly ControllerApi _controllerApi;
    private readonly IdentityProvider _identityProvider;
    /// <summary>
    /// One security-key handler serves every prompt here; its state changes arrive in
    /// HandleFido2StateChange.
    /// </summary>
    private readonly Fido2Handler _fido2Handler = new(new Fido2Communication());
    /// <summary>
    /// The prompt the running key ceremony answers; cleared on success so its result is handed over
    /// once.
    /// </summary>
    private OtpAction? _fido2Action;

    public OtpHandler(UserActionLifeCycleLogic logic, IActionCenterSession actionCenter, ControllerApi controllerApi,
        IdentityProvider identityProvider) : base(logic)
    {
        _actionCenter = actionCenter;
        _controllerApi = controllerApi;
        _identityProvider = identityProvider;
        _fido2Handler.OnStateChange += HandleFido2StateChange;
    }

    public override Task ConsumeAsync(IConsumable consumable, ConsumableProperties props)
    {
        // A remedy keeps the gateway's action id and group, while a renewal gets a new id; any
        // other consumable yields no prompt.
        var action = consumable switch
        {
            RemedyOtp remedy => new OtpAction(remedy.ActionIdentifier, remedy.Message, remedy.GroupId)
            {
                RemedyProperties = remedy.RemedyProperties
            },
            RenewalMfaConsumable renewal => new OtpAction(Guid.NewGuid().ToString(), renewal.OtpMessage) { Renewal = renewal },
            _ => null
        };
        if (action != null)
        {
            // The seed is fetched before posting, because Push and FIDO2 are read from it; a
            // failed fetch posts the prompt with an error.
            InitializeSeed(action);
            RequestAction(action, props);
        }

        return Task.CompletedTask;
    }

    public override Task ProcessAsync(IUserAction userAction)
    {
        if (userAction is not OtpAction action)
        {
            return Task.CompletedTask;
        }

        if (action.FIDO2 && action.Otp == null)
        {
            // Without the key's answer yet, the submission starts the key or hands it the PIN.
            if (action.Fido2Pin != null)
            {
                // The PIN goes to the running ceremony and is cleared from the prompt so it is
                // handed over only once.
                _fido2Handler.Pin = action.Fido2Pin;
                action.Fido2Pin = null;
            }
            else if (!_fido2Handler.IsActive())
            {
                // A ceremony starts only when none is running, so submitting again does not
                // restart the key.
                _fido2Action = action;
                _fido2Handler.Initiate((FIDO2Otp)action.Seed!);
            }

            // Re-posted unchecked: the key's answer later submits the prompt through
            // HandleFido2StateChange, and with Otp set the next pass validates.
            RequestAction(action, new ConsumableProperties());
            return Task.CompletedTask;
        }

        // Waiting again, so the answer is taken once while it is checked.
        action.WaitingPush = action.Push;
        RequestAction(action, new ConsumableProperties());
        // The check runs off the caller's thread; the outcome shows as removal or as a re-posted
        // prompt.
        _ = Task.Run(() => ValidateAsync(action));
        return Task.CompletedTask;
    }

    public void Dispose() => _fido2Handler.Cleanup();

    private void InitializeSeed(OtpAction action)
    {
        try
        {
            if (action.Renewal != null)
            {
                // A renewal asks for a seed as at sign-in; a remedy asks for one for the provider
                // its claim names.
                action.Seed = _controllerApi.InitializeOnBoardingOtpSeed(_identityProvider);
            }
            else if (_controllerApi.InitializeOtpSeed(_identityProvider, action.RemedyProperties!.ProviderId, out var seed))
            {
                action.Seed = seed;
            }
            else
            {
                action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
            }
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
        }
    }

    private async Task ValidateAsync(OtpAction action)
    {
        // A push sends the literal "push" and a missing code an empty string. Clearing Otp makes a
        // key prompt start a new ceremony on its next submission.
        var otp = action.Push ? "push" : action.Otp ?? string.Empty;
        action.Otp = null;
        var isCanceled = () => action.TaskCancellation.IsCancellationRequested;
        try
        {
            if (action.Renewal is { } renewal)
            {
                var response = await _controllerApi.ValidateOnBoardingOtpAsync(_identityProvider, action.Seed!, otp, isCanceled);
                // The prompt goes whether or not a token came back; a null response hands nothing
                // on.
                Logic.RemoveRequest(action);
                if (response != null)
                {
                    renewal.OnNewClaimsToken(response);
                }

                return;
            }

            // Timeout comes from a push or RADIUS seed and is 0 otherwise; the password goes along
            // only when the push seed asks for it.
            await _controllerApi.ValidateOtpAsync(_identityProvider, new OtpRequestInformation(action.RemedyProperties!)
            {
                Otp = otp,
                SendPassword = (action.Seed as PushOtp)?.SendPassword == true,
                State = (action.Seed as RadiusChallenge)?.State,
                Push = action.Push,
                FIDO2 = action.FIDO2,
                Timeout = action.Seed switch
                {
                    PushOtp push => push.Timeout,
                    RadiusChallenge challenge => challenge.Timeout,
                    _ => 0
                }
            }, isCanceled);
            Logic.RemoveRequest(action);
        }
        catch (Exception e)
        {
            Log.Info($"The second factor was not accepted. {e.Message}");
            // A blocked or disallowed onboarding ends the renewal: the prompt goes and the
            // renewal's logout callback runs instead of asking again.
            if (action.Renewal != null && e is BlockedOnBoardingException or OnBoardingFailedException { OnBoardingAllowed: false })
            {
                Logic.RemoveRequest(action);
                action.Renewal.OnLogout();
                return;
            }

            // A challenge, a push and a key's challenge serve one try; the next try gets a new one.
            if (action.Seed is not (SecretOtp or NoSeed or null))
            {
                InitializeSeed(action);
            }

            action.WaitingPush = false;
            action.ErrorMessage = new ErrorMessage((e as ErrorMessageException)?.Detail ?? e.Message);
            RequestAction(action, new ConsumableProperties());
        }
    }

    /// <summary>
    /// The key's progress shows on its prompt; its answer submits the prompt and is taken once.
    /// </summary>
    private void HandleFido2StateChange()
    {
        if (_fido2Action is not { } action)
        {
            return;
        }

        var (error, _) = _fido2Handler.Error;
        // The PIN field shows when the key wants one or the last PIN was refused.
        action.FIDO2PinRequired = _fido2Handler.Status == Fido2Status.PinRequired || error == DisplayMessages.FIDO2InvalidPinError;
        action.ErrorMessage = error == null ? null : new ErrorMessage(error);
        if (_fido2Handler.Status == Fido2Status.Success)
        {
            // Cleared and reset before Submit, so the result is taken once and a later submission
            // starts afresh.
            _fido2Action = null;
            action.Otp = _fido2Handler.Result;
            _fido2Handler.Reset();
            action.Submit();
        }

        // Sent on every change so the prompt's new flags and error reach the UI.
        _actionCenter.SendCurrentState();
    }
}
