using System.Web;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server.Interfaces;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// Answers the browser that the external identity provider sends back to this machine: the
/// SAMLResponse (query or form field) goes to the waiting sign-in.
/// </summary>
public class SamlResponseExecutor : IHttpExecutor
{
    private const string SamlResponseField = "SAMLResponse";

    private readonly Func<string, bool> _onSamlResponse;

    /// <param name="onSamlResponse">Takes the answer; false when no sign-in is waiting for it.</param>
    public SamlResponseExecutor(Func<string, bool> onSamlResponse)
    {
        _onSamlResponse = onSamlResponse;
    }

    public Task<HttpResponse> Execute(HttpRequest request)
    {
        var uri = request.Uri.Uri;
        var query = uri.Contains('?') ? uri[(uri.IndexOf('?') + 1)..] : string.Empty;
        var samlResponse = HttpUtility.ParseQueryString(query)[SamlResponseField] ??
                           HttpUtility.ParseQueryString(request.Body ?? string.Empty)[SamlResponseField];

        var headers = new HttpHeaderDictionary();
        headers.Add("Content-Type", "text/html; charset=utf-8");
        var response = !string.IsNullOrEmpty(samlResponse) && _onSamlResponse(samlResponse)
            ? new HttpResponse(headers, new HttpResponseCode(200), "OK",
                "<html><body>Signed in. You can close this window.</body></html>", "")
            : new HttpResponse(headers, new HttpResponseCode(400), "Bad Request",
                "<html><body>No sign-in is waiting for this answer.</body></html>", "");
        return Task.FromResult(response);
    }
}
