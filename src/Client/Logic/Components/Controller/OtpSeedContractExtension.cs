/*
 * Maps the controller's OTP initialization reply to a seed object by its Type string. Secret,
 * RadiusChallenge, Push and Fido2 each build their own seed kind, and any other value yields a
 * NoSeed that carries only the input type.
 */
namespace Shared.Client.Logic.Components.Controller;

using System;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;

internal static class OtpSeedContractExtension
{
    internal static IOtpSeed ToSeed(this OtpInitializationResponseContract otpInitializationResponseContract)
    {
        // A null Type string falls through to the default case.
        switch (otpInitializationResponseContract.Type)
        {
            case "Secret":
                Log.Info("New OTP Secret is received.");
                return new SecretOtp(otpInitializationResponseContract.Secret, otpInitializationResponseContract.Barcode,
                    otpInitializationResponseContract.OtpAuthUrl,
                    otpInitializationResponseContract.InputType);
            case "RadiusChallenge":
                Log.Info("Radius Challenge received. Message: " + otpInitializationResponseContract.ResponseMessage);
                return new RadiusChallenge(otpInitializationResponseContract.ResponseMessage, otpInitializationResponseContract.State,
                    otpInitializationResponseContract.Timeout,
                    otpInitializationResponseContract.InputType);
            case "Push":
                Log.Info("Push OTP received.");
                // The Push and FIDO2 seeds receive no InputType from the contract.
                return new PushOtp(otpInitializationResponseContract.SendPassword, otpInitializationResponseContract.Timeout);
            case "Fido2":
                Log.Info("FIDO2 OTP received.");
                return new FIDO2Otp(otpInitializationResponseContract.Challenge, otpInitializationResponseContract.IsRegistrationFlow);
            default:
                Log.Info("OTP seed is already initialized for this user.");
                // ControllerLogic treats NoSeed as "no new seed": it clears its stored seed but
                // still uses InputType as the focus hint.
                return new NoSeed(otpInitializationResponseContract.InputType);
        }
    }
}
