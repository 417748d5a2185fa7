/*
 * Wires the client's shared objects in one pass: the session collection and setup come first, then
 * setup logic, app settings and the status provider, and last the session logic factory and
 * session collection logic. SetupLogic gets a lambda instead of a session logic factory, because
 * that factory needs the status provider, which in turn needs the setup logic; the lambda reads
 * the captured local only when it is invoked. One SystemInformationProvider and one
 * LogPackageHandler are shared by the status provider and the session side. CreateBusinessLogic
 * reuses the setup logic, status provider and collection logic built here.
 */
using System.Runtime.InteropServices;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Debug;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// The composition root of the client logic. The whole graph (setup, status provider, session
/// collection) is built in the constructor, so the status provider can be handed to the UI side
/// before the business logic is created.
/// </summary>
public class LogicFactory
{
    private const int ProcessLoopWaitMilliseconds = 200;

    private readonly SetupLogic _setupLogic;
    private readonly SessionCollectionLogic _sessionCollectionLogic;

    public LogicFactory(ISettingsManager settingsManager, ISecureStorage secureStorage, IPlatformTools platformTools,
        IShortcutHandler shortcutHandler, IVpnDriver vpnDriver, ClientType clientType)
    {
        OsInformation = new Os(RuntimeInformation.OSDescription, Environment.OSVersion.Version.ToString());

        var sessionCollection = new SessionCollection();
        var setup = new Setup(secureStorage, settingsManager, sessionCollection);
        // Left null here and assigned further down; the lambda captures the variable, so
        // SetupLogic must not call it while it is being constructed.
        SessionLogicFactory? sessionLogicFactory = null;
        _setupLogic = new SetupLogic(setup, settingsManager, () => sessionLogicFactory!.CreateControllerLoginApi());

        var appSettings = new AppSettings(setup)
        {
            ClientType = clientType,
            AutoStart = settingsManager.AutoStart,
            AutoSaml = settingsManager.AutoSaml,
            KeepCredentials = settingsManager.KeepCredentials,
            PinCaching = settingsManager.PinCaching,
            NoIntroMessage = settingsManager.NoIntroMessage
        };
        var systemInformationProvider = new SystemInformationProvider();
        var logPackageHandler = new LogPackageHandler();
        StatusProvider = new StatusProvider(_setupLogic, logPackageHandler, settingsManager, secureStorage,
            systemInformationProvider, appSettings, sessionCollection);

        // Linux gets a version update logic bound to the settings manager; any other operating
        // system gets the null variant.
        sessionLogicFactory = new SessionLogicFactory(new AppConfiguration(settingsManager, secureStorage, platformTools),
            setup, StatusProvider, systemInformationProvider, shortcutHandler, vpnDriver, logPackageHandler,
            new OverrideSrcIpProvider(),
            OperatingSystem.IsLinux() ? new LinuxVersionUpdateLogic(settingsManager) : new NullVersionUpdateLogic(), clientType);
        _sessionCollectionLogic = new SessionCollectionLogic(sessionCollection, sessionLogicFactory, systemInformationProvider);
        // Assigned after construction because the collection logic needs the session logic
        // factory, and that factory needs the status provider.
        StatusProvider.SessionCollectionLogic = _sessionCollectionLogic;
    }

    public Os OsInformation { get; }

    public StatusProvider StatusProvider { get; }

    public BusinessLogic CreateBusinessLogic(bool waitForReady)
    {
        Log.Debug($"Creating business logic, waiting for the UI: {waitForReady}");
        return BusinessLogic.Create(_setupLogic, StatusProvider, _sessionCollectionLogic, ProcessLoopWaitMilliseconds,
            waitForReady);
    }
}
