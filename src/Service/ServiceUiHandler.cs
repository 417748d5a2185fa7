using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Service.Exceptions;

namespace Shared.Service;

/// <summary>
/// The service side of the UI link: one UI at a time, and the service keeps running when it goes.
/// While the configurator has set a controller URL, the plap loop answers the pending login
/// prompt from the service configuration.
/// </summary>
public class ServiceUiHandler : IDisposable
{
    private static readonly TimeSpan PlapLoopPeriod = TimeSpan.FromSeconds(1);

    private readonly LiveAppHandler _liveAppHandler;
    private readonly StatusProvider _statusProvider;
    private readonly IConfiguratorManager _configurationManager;
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    private readonly Task _plapLoop;
    private volatile bool _configurationChanged;
    private LoginAction? _answeredAction;
    private bool _failureReported;

    public ServiceUiHandler(StatusProvider statusProvider, IConfiguratorManager configurationManager,
        IPlatformTools platformTools)
    {
        _statusProvider = statusProvider;
        _configurationManager = configurationManager;
        _liveAppHandler = new LiveAppHandler(
            new EmpowerLiveAppFactory(statusProvider, statusProvider.AppSettings.ClientType == ClientType.Web), false,
            statusProvider.Shutdown);
        _plapLoop = Task.Run(PlapLoopAsync);
    }

    /// <summary>
    /// Null when a UI is already connected; the caller then closes the communication.
    /// </summary>
    public IDisposable? CreateLiveApp(ITextMessageCommunication communication) =>
        _liveAppHandler.CreateLiveApp(communication);

    /// <summary>
    /// The configurator changed the configuration: without a profile the setup is retrieved again
    /// (it turns the controller URL into one), and a prompt already answered is answered again.
    /// </summary>
    public void ConfigurationChanged() => _configurationChanged = true;

    public void Dispose()
    {
        _cancellationTokenSource.Cancel();
        _plapLoop.Wait();
        _liveAppHandler.Dispose(true);
    }

    private async Task PlapLoopAsync()
    {
        var token = _cancellationTokenSource.Token;
        while (!token.IsCancellationRequested)
        {
            try
            {
                AnswerFromConfiguration();
            }
            catch (Exception e)
            {
                Log.Error($"Plap loop: {e.Message}");
            }

            try
            {
                await Task.Delay(PlapLoopPeriod, token);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    private void AnswerFromConfiguration()
    {
        if (_configurationManager.ControllerUrl == null)
        {
            return;
        }

        var changed = _configurationChanged;
        _configurationChanged = false;
        if (changed && _statusProvider.SetupLogic.ListProfiles().Count == 0)
        {
            _statusProvider.SetupLogic.RetrieveSetupAsync();
        }

        var pending = _statusProvider.GetPendingConsumerActions().OfType<LoginAction>().ToList();
        if (!pending.Contains(_answeredAction))
        {
            _answeredAction = null;
        }

        var action = pending.Find(loginAction => loginAction.State == ActionState.WaitingForUserInput);
        if (action == null)
        {
            return;
        }

        // A prompt that asks again after its answer failed is answered again once the configuration changes.
        if (action == _answeredAction && !changed)
        {
            if (!_failureReported)
            {
                _failureReported = true;
                Log.Warn($"Signing in with the service configuration failed: {action.ErrorMessage}");
            }
            return;
        }

        _answeredAction = action;
        _failureReported = false;
        try
        {
            if (action is CertificateLoginAction certificateLoginAction)
            {
                SelectConfiguredCertificate(certificateLoginAction);
            }

            Log.Info($"Answering the login prompt '{action.GetType().Name}' from the service configuration.");
            action.PlapResponse(_configurationManager);
        }
        catch (ServiceException e)
        {
            _failureReported = true;
            Log.Error($"The service cannot sign in: {e.Message}");
            action.ErrorMessage = new ErrorMessage(e.Message);
        }

        _statusProvider.SendCurrentState();
    }

    /// <summary>
    /// The stored authentication certificate and those of the local computer store, the preferred one
    /// chosen; without any, the prompt keeps its own.
    /// </summary>
    private void SelectConfiguredCertificate(CertificateLoginAction action)
    {
        var certificates = _configurationManager.GetLocalComputerCertificates();
        if (_configurationManager.GetAuthenticationCert() is { } stored)
        {
            certificates.Insert(0, stored);
        }

        if (certificates.Count > 0)
        {
            action.Certificates = certificates;
            action.SetCertificateThumbprint((certificates.Find(certificate =>
                certificate.Name == _configurationManager.PreferredAuthenticationCertificateName) ?? certificates[0]).Id);
        }
    }
}
