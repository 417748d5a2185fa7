namespace Shared.Client.Logic.Components.Controller;

using System;
using System.Collections.Generic;
using System.Text.Json;

using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Debug;
using Shared.Http.Exceptions;

/// <summary>
/// Owns the REST connection to one controller: builds the pinned fetcher on Initialize and hands
/// each call to it. IsInitialized is true while a connected fetcher exists.
/// </summary>
public class ControllerCoreApi
{
    private const int DefaultApiVersion = 1;

    private readonly OverrideSrcIpProvider _overrideSrcIpProvider;
    private readonly int _connectionTimeout;
    private IControllerFetcher? _fetcher;

    public ControllerCoreApi(OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
    {
        _overrideSrcIpProvider = overrideSrcIpProvider;
        _connectionTimeout = connectionTimeout;
        // Pooled connections keep their old source address, so they are dropped on a change.
        _overrideSrcIpProvider.OnOverrideSrcUpdated += ResetConnection;
    }

    public bool IsInitialized => _fetcher != null;

    /// <summary>
    /// Set before connecting, so it is known even when the connection fails.
    /// </summary>
    public ControllerUrl ControllerUrl { get; private set; }

    private IControllerFetcher Fetcher =>
        _fetcher ?? throw new InvalidOperationException("The controller connection is not initialized.");

    public void Initialize(ControllerUrl controllerUrl, string caCertificate)
    {
        ReinitializeFetcher(controllerUrl, DefaultApiVersion, caCertificate);
    }

    /// <exception cref="Shared.Ssl.Exceptions.CertificateInvalidException">If the controller does not chain to the CA.</exception>
    /// <exception cref="System.IO.IOException">If the controller cannot be reached.</exception>
    public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCertificate)
    {
        CleanUp();
        ControllerUrl = controllerUrl;
        Log.Debug($"Connecting to controller '{controllerUrl}' with API version {apiVersion}.");

        var fetcher = CreateFetcher(controllerUrl, caCertificate, apiVersion);
        try
        {
            fetcher.Connect();
        }
        catch
        {
            fetcher.Dispose();
            throw;
        }

        _fetcher = fetcher;
    }

    public void ResetConnection()
    {
        _fetcher?.ResetConnection();
    }

    public void CleanUp()
    {
        _fetcher?.Dispose();
        _fetcher = null;
    }

    /// <summary>
    /// Downloads the CA over a connection of its own that trusts any server certificate: there is
    /// no CA to pin yet, and the caller checks the fingerprint of what comes back.
    /// </summary>
    public string GetCaCertificate(ControllerUrl controllerUrl)
    {
        using var fetcher = CreateFetcher(controllerUrl, null, DefaultApiVersion);
        return fetcher.GetCaCertificate();
    }

    public ProviderNameObject GetIdentityProviderByName(string name) => Fetcher.GetProviderByName(name);

    public ProviderNameObject GetIdentityProviderById(Guid id) => Fetcher.GetProviderById(id);

    public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie) =>
        Fetcher.GetClaimsToken(provider, deviceInfo, claimsToken, onBoardingCookie);

    public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken) => Fetcher.RefreshClaimsToken(claimsToken);

    /// <summary>
    /// A 412 answer is passed on with its body parsed, so the caller can tell a second-factor
    /// request from other preconditions.
    /// </summary>
    public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken)
    {
        try
        {
            return Fetcher.Authorize(claimsToken, deviceClaimsToken);
        }
        catch (HttpPreconditionFailedException e) when (e.Contract == null)
        {
            var contract = ParseOnBoardingError(e.Body);
            throw new HttpPreconditionFailedException(e.Message, e.Body)
            {
                Contract = contract,
                Is2FaRequiredInMetadata = contract?.OtpRequired == true
            };
        }
    }

    public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string? password) =>
        Fetcher.InitializeOtpSeed(claimsToken, providerId, password);

    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo) =>
        Fetcher.InitializeOnBoardingOtpSeed(provider, deviceInfo);

    /// <summary>
    /// The controller has no call for this: the username the seed was given, else the one entered.
    /// </summary>
    public string LookupOnBoardingUsername(IdentityProvider provider, IOtpSeed seed) =>
        seed.OnBoardingUsername ?? provider.Username!;

    /// <summary>
    /// The username is already on the provider and the CA already keys the cookie; the seed gives
    /// the RADIUS state and the extra time a push or challenge may take.
    /// </summary>
    public AuthenticationData GetOnBoardingOtpAuthenticationClaimsToken(IdentityProvider provider, string username, string caCertificate,
        DeviceInfo deviceInfo, string otp, IOtpSeed seed)
    {
        var radiusState = (seed as RadiusChallenge)?.State;
        var extraTimeout = seed switch
        {
            RadiusChallenge challenge => challenge.Timeout,
            PushOtp push => push.Timeout,
            _ => 0
        };
        return Fetcher.OnBoardWithOtp(provider, null, deviceInfo, otp, radiusState, extraTimeout);
    }

    public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info) =>
        Fetcher.GetOtpAuthenticationClaimsToken(claimsToken, info);

    public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info) =>
        Fetcher.GetEnterPasswordClaimsToken(claimsToken, info);

    public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey) => Fetcher.SignVpnCertificate(claimsToken, publicKey);

    public string GetNextCaCertificate(ClaimsToken claimsToken) => Fetcher.GetNextCaCertificate(claimsToken);

    public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload) =>
        Fetcher.DownloadScripts(claimsToken, scriptsToDownload);

    public void UploadLogs(ClaimsToken claimsToken, string zipPath, string id, string hostname) =>
        Fetcher.UploadLogs(claimsToken, zipPath, id, hostname);

    public void Logout(ClaimsToken claimsToken) => Fetcher.Logout(claimsToken);

    private ControllerFetcher CreateFetcher(ControllerUrl controllerUrl, string? caCertificate, int apiVersion)
    {
        var url = controllerUrl.Url;
        var restFetcher = RestFetcherFactory.Create(url.Host, url.Port, caCertificate, apiVersion, _connectionTimeout,
            () => _overrideSrcIpProvider.OverrideSrcIp);
        return new ControllerFetcher(restFetcher, url.Host);
    }

    private static OnBoardingRestErrorContract? ParseOnBoardingError(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<OnBoardingRestErrorContract>(body, JsonSerializerOptions.Web);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
