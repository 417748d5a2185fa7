using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Http.Server;
using Shared.Http.Server.Factory;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// A signed-in user's sign-in at an external identity provider in the browser: the link for the UI
/// to open, and a local HTTP server that the provider's answer comes back to.
/// </summary>
public sealed class ExternalSignIn : IDisposable
{
    private readonly HttpServer _server;
    private Action<string>? _onAnswer;

    public ExternalSignIn()
    {
        _server = HttpServerFactory.CreateServer(0, new SamlResponseExecutor(HandleAnswer), "SamlServer");
        _server.Start();
    }

    /// <summary>
    /// The link to open; the next answer goes to onAnswer. Forced, the provider asks even when its
    /// browser session is still signed in.
    /// </summary>
    public string Start(ControllerUrl controllerUrl, string providerName, bool force, Action<string> onAnswer)
    {
        _onAnswer = onAnswer;
        var query = $"provider={Uri.EscapeDataString(providerName)}" +
                    $"&RelayState={Uri.EscapeDataString($"http://127.0.0.1:{_server.Port}/")}" + (force ? "&ForceAuthn=true" : "");
        return new Uri(controllerUrl.Url, "/saml/login?" + query).ToString();
    }

    public void Dispose() => _server.Dispose();

    private bool HandleAnswer(string samlResponse)
    {
        var onAnswer = Interlocked.Exchange(ref _onAnswer, null);
        onAnswer?.Invoke(samlResponse);
        return onAnswer != null;
    }
}
