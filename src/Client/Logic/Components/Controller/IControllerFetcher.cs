/*
 * Defines the REST calls for one controller connection. ControllerCoreApi calls Connect right
 * after creating a fetcher and disposes of it if Connect throws, so it keeps only a connected
 * fetcher. GetCaCertificate runs on a short-lived fetcher that has no CA, is never connected and
 * is disposed afterwards. ResetConnection drops pooled connections when the source-address
 * override changes. Dispose ends the fetcher on CleanUp or on reinitialization.
 */
namespace Shared.Client.Logic.Components.Controller;

using System;
using System.Collections.Generic;

using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

/// <summary>
/// The controller's REST calls.
/// </summary>
public interface IControllerFetcher : IDisposable
{
    void Connect();

    void ResetConnection();

    IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password);

    AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie);

    ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken);

    AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken);

    IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo);

    /// <summary>
    /// ControllerCoreApi passes a null claims token here. It also passes the RADIUS state from a
    /// RadiusChallenge seed, and as extraTimeout the timeout of a RadiusChallenge or PushOtp seed,
    /// else zero.
    /// </summary>
    AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout);

    ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info);

    ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info);

    string SignVpnCertificate(ClaimsToken claimsToken, string publicKey);

    string GetCaCertificate();

    string GetNextCaCertificate(ClaimsToken claimsToken);

    ProviderNameObject GetProviderByName(string name);

    ProviderNameObject GetProviderById(Guid id);

    List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload);

    void UploadLogs(ClaimsToken claimsToken, string filePath, string id, string controllerHostname);

    void Logout(ClaimsToken claimsToken);
}
