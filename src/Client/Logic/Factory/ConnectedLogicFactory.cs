/*
 * Builds the sub-logic objects of a signed-in session from services the factory holds for its
 * whole life. SiteStatusProvider and UserActionLifeCycleLogic have to be created first, because
 * the device network, VPN driver, sites, client app and controller logic take them as arguments.
 * The same action center, controller API, certificate provider and client app source go into every
 * session built here, so these pieces outlive each sign-in.
 */
using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Creates the sub-logic of one signed-in session, each time the session signs in.
/// </summary>
public class ConnectedLogicFactory
{
    /// <summary>
    /// Handed to ControllerLogic as its device-claims update frequency: 300 seconds, five minutes.
    /// </summary>
    private const int UpdateDeviceClaimsFrequencySeconds = 300;
    /// <summary>
    /// VpnDriverLogic restarts its timer on every pass and never resets it, so it gets a fixed one.
    /// </summary>
    private const int VpnDriverRetrySeconds = 3;

    private readonly ActionCenter _actionCenter;
    private readonly ControllerApi _controllerApi;
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly DeviceClaimsHandler _deviceClaimsHandler;
    private readonly IVpnDriver _vpnDriver;
    private readonly ISystemInformationProvider _systemInformationProvider;
    private readonly LogPackageHandler _logPackageHandler;
    /// <summary>
    /// One instance per factory, shared by every SitesLogic and ClientAppLogic created here, across
    /// sign-ins.
    /// </summary>
    private readonly ClientAppSource _clientAppSource = new();

    public ConnectedLogicFactory(ActionCenter actionCenter, ControllerApi controllerApi, ITokenProvider tokenProvider,
        ICertificateProvider certificateProvider, DeviceClaimsHandler deviceClaimsHandler, IVpnDriver vpnDriver,
        ISystemInformationProvider systemInformationProvider, LogPackageHandler logPackageHandler)
    {
        _actionCenter = actionCenter;
        _controllerApi = controllerApi;
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _deviceClaimsHandler = deviceClaimsHandler;
        _vpnDriver = vpnDriver;
        _systemInformationProvider = systemInformationProvider;
        _logPackageHandler = logPackageHandler;
    }

    /// <summary>
    /// Built from the signed-in controller URL; pass the same instance to the other Create methods
    /// of one session.
    /// </summary>
    public SiteStatusProvider CreateSiteStatusProvider(LoginData loginData) =>
        new(_tokenProvider, _certificateProvider, loginData.ControllerUrl);

    public IDeviceNetworkLogic CreateDeviceNetworkLogic(SiteStatusProvider siteStatusProvider) =>
        new DeviceNetworkLogic(_tokenProvider, siteStatusProvider, _systemInformationProvider);

    /// <summary>
    /// Each VPN driver logic gets a new RetryTimer with the fixed VpnDriverRetrySeconds of three
    /// seconds.
    /// </summary>
    public VpnDriverLogic CreateVpnDriverLogic(SiteStatusProvider siteStatusProvider) =>
        new(_vpnDriver, new RetryTimer(VpnDriverRetrySeconds), siteStatusProvider, _certificateProvider);

    /// <summary>
    /// Its handlers post prompts to the shared action center and use the login data's identity
    /// provider.
    /// </summary>
    public UserActionLifeCycleLogic CreateUserActionLifeCycleLogic(LoginData loginData) =>
        new(_actionCenter, _controllerApi, loginData);

    public SitesLogic CreateSitesLogic(ITokenProvider tokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic,
        SiteStatusProvider siteStatusProvider)
    {
        // Gateways open control channels through the factory's VPN driver and use the given token
        // provider, not the factory's own.
        var gatewayLogicFactory = new GatewayLogicFactory(new VpnDriverControlChannelFactory(_vpnDriver), tokenProvider,
            _deviceClaimsHandler, siteStatusProvider, userActionLifeCycleLogic, _logPackageHandler);
        return new SitesLogic(gatewayLogicFactory, siteStatusProvider, _clientAppSource);
    }

    /// <summary>
    /// The action center fills two constructor parameters; the client app source is the one
    /// SitesLogic also receives.
    /// </summary>
    public ClientAppLogic CreateClientAppLogic(ITokenProvider tokenProvider, SitesLogic sitesLogic,
        UserActionLifeCycleLogic userActionLifeCycleLogic) =>
        new(_actionCenter, _actionCenter, userActionLifeCycleLogic, _clientAppSource);

    /// <summary>
    /// Uses the factory's token provider rather than a passed one, along with the session's site
    /// status provider.
    /// </summary>
    public ControllerLogic CreateControllerLogic(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic,
        SiteStatusProvider siteStatusProvider) =>
        new(loginData.ControllerUrl, loginData.IdentityProvider, _controllerApi, userActionLifeCycleLogic, _tokenProvider,
            _certificateProvider, siteStatusProvider, UpdateDeviceClaimsFrequencySeconds);
}
