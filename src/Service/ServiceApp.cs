/*
 * Runs the client as a system service: the constructor wires a UI handler and a headless service
 * listener around the business logic, StartService starts the listener before the logic, and
 * Dispose stops the logic before disposing the listener.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Service.Configurator;
using Shared.Service.Headless;
using Shared.Service.Interfaces;

namespace Shared.Service;

public class ServiceApp : ApplicationContext, ISystemService
{
    private readonly ServiceListener _serviceListener;
    private readonly ServiceUiHandler _serviceUiHandler;

    /// <summary>
    /// The base receives false for waitForReady when it creates the business logic.
    /// </summary>
    public ServiceApp(StatusProvider statusProvider, IServiceServerCommunicationFactory communicationServerFactory,
        IConfiguratorManager configurationManager, IPlatformTools platformTools, LogicFactory logicFactory, string? workingDirectory = null)
        : base(logicFactory, false)
    {
        _serviceUiHandler = new ServiceUiHandler(statusProvider, configurationManager, platformTools);
        _serviceListener = new ServiceListener(communicationServerFactory,
            new HeadlessConnectionFactory(
                new ConfigureParser(configurationManager, statusProvider.AppSettings.Setup), _serviceUiHandler), workingDirectory);
    }

    public override void Dispose()
    {
        _serviceUiHandler.Dispose();

        ShutdownBusinessLogic();

        // Waits for the logic task to end after shutdown is requested, before the listener is
        // disposed and the base shuts the logic down again.
        WaitForBusinessLogicThread();

        _serviceListener.Dispose();

        base.Dispose();
    }

    public async Task StartService(bool blocking = false)
    {
        _serviceListener.Start();

        await StartBusinessLogic();

        // When blocking is set, the call does not complete until the business logic task ends.
        if (blocking)
        {
            WaitForBusinessLogicThread();
        }
    }
}
