/*
 * Declares profile setup and sign-in at a controller. InitializeController returns the identity
 * provider through an out parameter, together with a possibly new certificate and its fingerprint.
 * The API is disposable and also offers CleanUp.
 */
namespace Shared.Client.Logic.Components.Controller.Interfaces;

using System;
using System.Threading.Tasks;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;

/// <summary>
/// Setting up a controller profile and signing in there.
/// </summary>
public interface IControllerLoginApi : IDisposable
{
    event Action? OnCollectiveFailoverTriggered;

    /// <summary>
    /// The CA fingerprint, the next CA fingerprint and the provider name are all optional.
    /// newCertificate and its fingerprint may come back null.
    /// </summary>
    void InitializeController(ControllerUrl controllerUrl, string? caFingerprint, string? identityProviderName, string? nextCaFingerprint,
        out IdentityProvider identityProvider, out string? newCertificate, out string? newCertificateFingerprint);

    bool IsControllerInitialized();

    Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages);

    Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled);

    /// <summary>
    /// Accepts a null provider name and may return null.
    /// </summary>
    ProviderNameObject? GetProviderDetails(string? providerName);

    IOtpSeed InitializeOnBoardingOtpSeed();

    Task<bool> IsDnsResponsive();

    void CleanUp();
}
