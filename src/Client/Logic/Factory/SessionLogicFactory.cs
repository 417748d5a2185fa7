/*
 * Builds a fresh action center, token provider, certificate provider and device claims handler for
 * each profile passed to CreateAsync. It then hands those same instances to the controller API,
 * the controller login API, both per-session factories and SessionLogic, so the parts of one
 * session share one token and certificate store. The dependencies held in fields are shared by
 * every session it creates. CreateControllerLoginApi builds a separate token, certificate and
 * device claims set that is tied to no session. Both paths build the controller API through one
 * private helper, so they get the same timeout and shared dependencies.
 */
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Builds the object graph of one profile's session: its action center, token store, certificate
/// provider, controller APIs and the factories of its login and connected logic.
/// </summary>
public class SessionLogicFactory
{
    /// <summary>
    /// Passed to each ControllerApi built here, from both CreateAsync and CreateControllerLoginApi.
    /// </summary>
    private const int ControllerConnectionTimeoutSeconds = 30;

    private readonly AppConfiguration _appConfiguration;
    private readonly Components.Setup.Setup _setup;
    private readonly StatusProvider _statusProvider;
    private readonly ISystemInformationProvider _systemInformationProvider;
    private readonly IShortcutHandler _shortcutHandler;
    private readonly IVpnDriver _vpnDriver;
    private readonly LogPackageHandler _logPackageHandler;
    private readonly OverrideSrcIpProvider _overrideSrcIpProvider;
    private readonly IVersionUpdateLogic _versionUpdateLogic;
    private readonly ClientType _clientType;

    public SessionLogicFactory(AppConfiguration appConfiguration, Components.Setup.Setup setup, StatusProvider statusProvider,
        ISystemInformationProvider systemInformationProvider, IShortcutHandler shortcutHandler, IVpnDriver vpnDriver,
        LogPackageHandler logPackageHandler, OverrideSrcIpProvider overrideSrcIpProvider,
        IVersionUpdateLogic versionUpdateLogic, ClientType clientType)
    {
        _appConfiguration = appConfiguration;
        _setup = setup;
        _statusProvider = statusProvider;
        _systemInformationProvider = systemInformationProvider;
        _shortcutHandler = shortcutHandler;
        _vpnDriver = vpnDriver;
        _logPackageHandler = logPackageHandler;
        _overrideSrcIpProvider = overrideSrcIpProvider;
        _versionUpdateLogic = versionUpdateLogic;
        _clientType = clientType;
    }

    public async Task<SessionLogic> CreateAsync(Profile profile)
    {
        var secureStorage = _appConfiguration.SecureStorage;
        var actionCenter = new ActionCenter(_shortcutHandler);
        var tokenProvider = new TokenProvider();
        var certificateProvider = new CertificateProvider(secureStorage, tokenProvider);
        var deviceClaimsHandler = new DeviceClaimsHandler();
        // The controller API and the login API get the same token and certificate providers as the
        // factories below, so state one of them stores through these providers is visible to the
        // others.
        var controllerApi = CreateControllerApi(tokenProvider, certificateProvider, deviceClaimsHandler);
        var controllerLoginApi = new ControllerLoginApi(controllerApi, certificateProvider, secureStorage, tokenProvider, false);

        // Takes the profile's ExtractedId and the status provider's AppSettings, so all sessions
        // share one AppSettings instance.
        var loginLogicFactory = new LoginLogicFactory(actionCenter, controllerLoginApi, secureStorage,
            _statusProvider.AppSettings, profile.ExtractedId);
        var connectedLogicFactory = new ConnectedLogicFactory(actionCenter, controllerApi, tokenProvider,
            certificateProvider, deviceClaimsHandler, _vpnDriver, _systemInformationProvider, _logPackageHandler);

        // Only the SessionDetailsHandler is created inline. Every other argument is either one of
        // this session's new objects or a factory-wide shared one.
        return await SessionLogic.CreateAsync(actionCenter, profile, tokenProvider, deviceClaimsHandler, loginLogicFactory,
            connectedLogicFactory, _appConfiguration, _versionUpdateLogic, _statusProvider, new SessionDetailsHandler(),
            certificateProvider, _clientType, controllerApi, controllerLoginApi);
    }

    /// <summary>
    /// A controller login API with a token store of its own, for looking up a controller while a
    /// profile is created.
    /// </summary>
    public IControllerLoginApi CreateControllerLoginApi()
    {
        // Fresh token and certificate providers keep anything stored during a controller lookup
        // out of every session's stores.
        var tokenProvider = new TokenProvider();
        var certificateProvider = new CertificateProvider(_appConfiguration.SecureStorage, tokenProvider);
        var controllerApi = CreateControllerApi(tokenProvider, certificateProvider, new DeviceClaimsHandler());
        return new ControllerLoginApi(controllerApi, certificateProvider, _appConfiguration.SecureStorage, tokenProvider, false);
    }

    /// <summary>
    /// The single place ControllerApi is constructed, so both creation paths use the same secure
    /// storage, setup, source IP override and timeout.
    /// </summary>
    private ControllerApi CreateControllerApi(ITokenProvider tokenProvider, ICertificateProvider certificateProvider,
        DeviceClaimsHandler deviceClaimsHandler) =>
        new(_appConfiguration.SecureStorage, _systemInformationProvider, certificateProvider, tokenProvider, _setup,
            deviceClaimsHandler, _overrideSrcIpProvider, ControllerConnectionTimeoutSeconds);
}
