/*
 * Declares the controller operations that sign-in drives, on top of the CA-certificate fetching
 * inherited from ICaCertificateFetcher. The authentication calls return a
 * PostAuthenticationResponse, whose only content is an optional password-expiry warning.
 * UpdateEntitlementTokens returns the authorization data directly.
 */
namespace Shared.Client.Logic.Components.Controller;

using System;
using System.Threading.Tasks;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

/// <summary>
/// The controller operations sign-in needs.
/// </summary>
public interface IControllerApi : ICaCertificateFetcher
{
    bool IsInitialized { get; }

    void Initialize(ControllerUrl controllerUrl, string caCertificate);

    bool MigrateNextCaCertificate();

    ProviderNameObject FetchIdentityProviderByName(string name);

    Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider);

    /// <summary>
    /// The seed has the type that InitializeOnBoardingOtpSeed returns. isCanceled is a callback
    /// rather than a value, so cancellation can be checked again while the check runs.
    /// </summary>
    Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled);

    AuthorizationData UpdateEntitlementTokens();

    bool UpdateVpnCertificate();

    IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider);

    void CleanUp();
}
