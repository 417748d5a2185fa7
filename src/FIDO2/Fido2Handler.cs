/*
 * Drives one FIDO2 register or authenticate operation on a background task and shows its progress
 * through polled properties and the OnStateChange event. Initiate starts a token-cancelled loop
 * that calls the device through IFido2Communication, merges a Pin typed by the user into the JSON
 * challenge, and turns device error codes into display messages, a PIN prompt or a retry. The
 * caller and the loop share volatile fields: the caller writes Pin and reads Status, Result and
 * Error, while the loop writes the rest. A completion continuation clears the task and the token
 * source, and that is what moves Status from Trying to Success or Error.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.FIDO2
{
    public class Fido2Handler
    {
        /// <summary>
        /// Platform bridge; its IsNull result decides whether Initiate starts a run or reports an
        /// unsupported platform.
        /// </summary>
        private IFido2Communication fido2Communication;
        /// <summary>
        /// Holds the running loop together with its cleanup continuation; while it is non-null a
        /// run is in progress, and Status reads that as Trying.
        /// </summary>
        private Task _fido2Task;
        /// <summary>
        /// Set by the loop when the device needs a PIN; while this is true and Pin is null, the
        /// loop only polls the device.
        /// </summary>
        private volatile bool _pinRequired = false;
        /// <summary>
        /// Written by the caller once the user enters a PIN; the loop merges it into the challenge
        /// and sets it back to null when the device rejects it.
        /// </summary>
        public volatile string Pin = null;
        private volatile string _error = null;
        private volatile string _result = null;
        private bool _unsupportedPlatform = false;
        /// <summary>
        /// Created for each run in Initiate, then disposed and nulled by the completion
        /// continuation, so it is null whenever no run exists.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        public Fido2Handler(IFido2Communication fido2Communication) => this.fido2Communication = fido2Communication;
        /// <summary>
        /// Worked out on every read in a fixed priority: error, then result, then PIN request, then
        /// whether a task exists.
        /// </summary>
        public Fido2Status Status
        {
            get
            {
                // An error seen while the task still runs is reported as Trying because the loop
                // may still retry; once the continuation clears the task, the same error is
                // reported as Error.
                if (!string.IsNullOrEmpty(_error)) return _fido2Task == null ? Fido2Status.Error : Fido2Status.Trying;
                if (!string.IsNullOrEmpty(_result)) return Fido2Status.Success;
                if (_pinRequired) return Fido2Status.PinRequired;
                return _fido2Task == null ? Fido2Status.Waiting : Fido2Status.Trying;
            }
        }

        public string Result => _result;
        /// <summary>
        /// Pairs the message with the unsupported-platform flag; the private setter raises
        /// OnStateChange, and Reset uses it to clear both values.
        /// </summary>
        public (string, bool) Error { 
            get => (_error, _unsupportedPlatform);
            private set
            {
                _error = value.Item1;
                _unsupportedPlatform = value.Item2;
                OnStateChange?.Invoke();
            }
        }
        public event Action OnStateChange;

        public bool IsCanceled() => _cancellationTokenSource?.IsCancellationRequested ?? false;

        public bool IsActive()
        {
            return Status is Fido2Status.Trying or Fido2Status.PinRequired;
        }

        /// <summary>
        /// Only requests cancellation; the loop stops at its next token check or awaited delay, and
        /// the continuation in Initiate does the cleanup.
        /// </summary>
        public void Cancel()
        {
            try
            {
                _cancellationTokenSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The run has just finished.
            }
        }

        /// <summary>
        /// Subscribers are removed before Reset, so neither the reset nor the later end of the
        /// cancelled run notifies them.
        /// </summary>
        public void Cleanup()
        {
            Cancel();
            OnStateChange = null;
            Reset();
        }

        /// <summary>
        /// Clears the outcome of the last run but leaves any task and token source untouched.
        /// </summary>
        public void Reset()
        {
            Error = (null, false);
            Pin = null;
            _pinRequired = false;
            _result = null;
        }
        
        public bool IsNull()
        {
            return this.fido2Communication.IsNull();
        }

        public void Initiate(FIDO2Otp fido2Request)
        {
            // No task is started here, so Status reports Error straight away.
            if (this.fido2Communication.IsNull())
            {
                _error = DisplayMessages.FIDO2UnsupportedPlatform;
                _unsupportedPlatform = true;
                OnStateChange?.Invoke();
            }
            else
            {
                Log.Info("Initiating FIDO2");
                if (_fido2Task != null)
                {
                    // If previous FIDO2 was terminated but the loop is still active, wait for cancellation to take place.
                    if (IsCanceled())
                    {
                        Log.Info("Previous FIDO2 task cancellation is ongoing. Queueing FIDO2 initialization.");
                        // _fido2Task is the cleanup continuation, so this callback runs after that
                        // continuation has set the field to null, and the repeated Initiate starts
                        // a fresh run.
                        _fido2Task.ContinueWith(_ =>
                        {
                            Initiate(fido2Request);
                            OnStateChange?.Invoke();
                        }, TaskScheduler.Default);
                    }
                    else
                    {
                        // This should never happen, this is a safety net to make sure no weird user interactions were possible.
                        Log.Warn("Potential logic bug: Attempt to activate FIDO2 twice.");
                    }
                }
                else
                {
                    // Reset comes before the new token source, so no error or result from an
                    // earlier run is visible while this run starts.
                    Reset();
                    _cancellationTokenSource = new CancellationTokenSource();
                    _fido2Task = Task.Run(async () =>
                                    {
                                        try
                                        {
                                            // The result is stored only on a normal return, and it
                                            // can be null when the loop stops on an error or a
                                            // cancellation.
                                            _result = await Fido2LoopAsync(fido2Request, _cancellationTokenSource.Token);
                                        }
                                        catch (ErrorMessageException e)
                                        {
                                            _error = e.Message;
                                        }
                                        catch (OperationCanceledException)
                                        {
                                            // The delays in the loop take the token, so a Cancel
                                            // during a wait ends up here.
                                            Log.Info("FIDO2 user cancelled.");
                                            _error = DisplayMessages.FIDO2UserCancelled;
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Error($"Error while using FIDO2 device: {e.Message}");
                                            // Any other failure, such as a challenge that is not
                                            // valid JSON, is logged and shown only as an internal
                                            // error.
                                            _error = DisplayMessages.InternalError;
                                        }
                                    })
                                    .ContinueWith(_ =>
                                    {
                                        Log.Info($"FIDO2 finished {(_error == null ? "successfully" : $"with error: {Error}")}");
                                        _fido2Task = null;
                                        _pinRequired = false;
                                        // After disposal, a late Cancel finds either null or a
                                        // disposed source, and Cancel handles both.
                                        _cancellationTokenSource.Dispose();
                                        _cancellationTokenSource = null;
                                        // This notification is the one after which Status leaves
                                        // Trying.
                                        OnStateChange?.Invoke();
                                    }, TaskScheduler.Default);
                }
            }
        }


        /// <summary>
        /// Repeats device calls until success, an error that ends the run, or cancellation, and
        /// reports the states in between through _error, _pinRequired and OnStateChange; Initiate
        /// stores whatever string comes back.
        /// </summary>
        private async Task<string> Fido2LoopAsync(FIDO2Otp fido2Request, CancellationToken cancellationToken)
        {
            string result = null;
            // The last error code already handled; if the same code comes back, the loop only
            // waits and retries instead of classifying and reporting it again.
            var errorCode = Fido2ErrorCode.NoError;
            while (!cancellationToken.IsCancellationRequested)
            {
                // If a PIN is required but not entered yet, we keep polling the FIDO2 device until the user provides one.
                if (_pinRequired && Pin == null)
                {
                    // Polls with the plain challenge; an operation-denied reply leaves PIN mode
                    // and is recorded, so the same reply on the next full attempt is not reported
                    // again.
                    var fido2Result = await AuthenticateOrRegisterAsync(fido2Request.IsRegistrationFlow, fido2Request.Challenge, cancellationToken);
                    if (fido2Result.ErrorCode.error_code == Fido2ErrorCode.FidoErrOperationDenied)
                    {
                        errorCode = fido2Result.ErrorCode.error_code;
                        _pinRequired = false;
                        OnStateChange?.Invoke();
                    }
                    // A FIDO2 client (when calling one of the methods of libfido2) doesn't block when there is no device connected.
                    // It only blocks if a device is connected and waiting for touch. In order to avoid spamming the FIDO2 client, we add a delay before retrying.
                    await Task.Delay(500, cancellationToken);
                    continue;
                }

                // If the user entered a PIN, we change the challenge to include it.
                var fidoChallenge = fido2Request.Challenge;
                // Any non-null Pin, even an empty one, is added as a pin member, e.g. {"a":1} with
                // Pin 1234 becomes {"a":1,"pin":"1234"}; fido2Request.Challenge itself stays
                // unchanged.
                if (Pin != null)
                {
                    // Add PIN to challenge.
                    var data = JsonNode.Parse(fidoChallenge);
                    if (data != null)
                    {
                        data["pin"] = Pin;
                        fidoChallenge = data.ToJsonString();
                    }
                }

                // If there is an error set temporarily after sending the PIN, we wait a few milliseconds before we clear it.
                if (!string.IsNullOrEmpty(Pin))
                {
                    // Every attempt with a non-empty PIN first waits 500 ms, then drops the PIN
                    // prompt and the previous PIN error; if cancelled during the wait, the
                    // continuation is skipped and awaiting it throws OperationCanceledException,
                    // which ends the run as cancelled.
                    var pinCleanupTask = Task.Delay(500, cancellationToken);
                    await pinCleanupTask.ContinueWith(_ =>
                    {
                        // If an error was thrown and has not been replaced, just clear that it appeared but only for this cycle.
                        _pinRequired = false;
                        _error = null;
                        OnStateChange?.Invoke();
                    }, cancellationToken, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
                }

                var fido2Response = await AuthenticateOrRegisterAsync(fido2Request.IsRegistrationFlow, fidoChallenge, cancellationToken);

                // In case of a cancellation request, we break the loop.
                if (cancellationToken.IsCancellationRequested)
                {
                    Log.Info("FIDO2 user cancelled.");
                    _error = DisplayMessages.FIDO2UserCancelled;
                    break;
                }

                // Break in case of success or PIN error.
                result = fido2Response.Result;
                var error = fido2Response.ErrorCode;
                // Success needs both a non-empty result and NoError.
                if (!string.IsNullOrEmpty(result) && error.error_code == Fido2ErrorCode.NoError)
                    break;
                
                // A wrong or blocked PIN discards Pin and goes back to PIN polling until the
                // caller sets a new one; this path skips the repeat check below, so every
                // rejection is reported.
                if (error.IsPinInvalid())
                {
                    Log.Info("FIDO2 invalid pin.");
                    Pin = null;
                    _pinRequired = true;
                    _error = error.error_code == Fido2ErrorCode.FidoErrPinAuthBlocked ? DisplayMessages.FIDO2PinBlocked : DisplayMessages.FIDO2InvalidPinError;
                    OnStateChange?.Invoke();
                    continue;
                }

                // If the previous error is not the same, update it immediately. Otherwise, sleep a bit before updating.
                if (errorCode == error.error_code)
                {
                    Log.Debug("FIDO2 error not updated.");
                    await Task.Delay(500, cancellationToken);
                    continue;
                }
                else
                {
                    errorCode = error.error_code;
                }

                // Retryable errors, invalid-key errors and PIN requests keep the loop running;
                // user cancellation and any other error end it.
                if (error.ShouldRetry())
                {
                    Log.Info($"Retrying FIDO2 on error {error.error_code}: {error.error_text}");
                    _error = null;
                }
                else if (error.IsInvalidKey())
                {
                    Log.Info("FIDO2 invalid key.");
                    // The loop goes on, so Status stays Trying with this message until a different
                    // reply arrives.
                    _error = DisplayMessages.FIDO2IncorrectKeyError;
                }
                else if (error.IsPinRequired())
                {
                    Log.Info("FIDO2 pin required.");
                    _pinRequired = true;
                    _error = null;
                }
                else
                {
                    if (error.error_code == Fido2ErrorCode.UserCancelled)
                    {
                        Log.Info("FIDO2 user cancelled.");
                        _error = DisplayMessages.FIDO2UserCancelled;
                        break;
                    }
                    else
                    {
                        Log.Error($"Error while using FIDO2 device: {error.error_code} - {error.error_text}");
                        _error = DisplayMessages.InternalError;
                        break;
                    }
                }
                // Raised once for each change of error code that did not end the loop.
                OnStateChange?.Invoke();
            }

            return result;
        }

        /// <summary>
        /// Chooses registration or authentication from the request flag and passes the token
        /// through.
        /// </summary>
        private async Task<Fido2Result> AuthenticateOrRegisterAsync(bool isRegistration, string fidoChallenge, CancellationToken token)
        {
            return isRegistration ? await fido2Communication.RegisterAsync(fidoChallenge, token) : await fido2Communication.AuthenticateAsync(fidoChallenge, token);
        }
    }
}
