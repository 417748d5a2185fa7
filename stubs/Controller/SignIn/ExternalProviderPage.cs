// Stand-in for an external (SAML) identity provider's login page: it signs a user of that provider
// in with the password from the data file and sends the browser back to the client's local HTTP
// server (RelayState) with its signed answer (SAMLResponse). A browser session is kept in a cookie,
// so the next sign-in asks nothing unless ForceAuthn is set.
using System.Net;
using System.Text.Json.Nodes;

namespace ControllerStub.SignIn;

public static class ExternalProviderPage
{
    public const string AnswerKind = "saml";

    private const string SessionCookie = "idp-session";

    public static void Map(WebApplication app, ControllerData data, SignedTokens tokens)
    {
        app.MapGet("/saml/login", (HttpContext context) =>
        {
            var query = context.Request.Query;
            string provider = query["provider"].ToString(), relayState = query["RelayState"].ToString();
            if (FindProvider(data, provider) == null || relayState.Length == 0)
            {
                return Results.NotFound($"No external identity provider '{provider}'.");
            }

            var session = tokens.Verify(context.Request.Cookies[SessionCookie]);
            return query["ForceAuthn"] != "true" && (string?)session?["provider"] == provider
                ? SendBack(context, tokens, provider, relayState, (string)session!["username"]!)
                : Page(provider, relayState, null);
        });

        app.MapPost("/saml/login", async (HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync();
            string provider = form["provider"].ToString(), relayState = form["RelayState"].ToString();
            var username = form["username"].ToString();
            var user = FindProvider(data, provider) == null
                ? null
                : data.Users.Find(user => user.Username == username && user.Password == form["password"] &&
                                          user.IdentityProvider.Equals(provider, StringComparison.OrdinalIgnoreCase));
            if (user == null || relayState.Length == 0)
            {
                return Page(provider, relayState, "The user name or password is incorrect.");
            }

            context.Response.Cookies.Append(SessionCookie,
                tokens.Create(new JsonObject { ["provider"] = provider, ["username"] = username }, TimeSpan.FromHours(8)));
            return SendBack(context, tokens, provider, relayState, username);
        });
    }

    private static IdentityProviderData? FindProvider(ControllerData data, string name) =>
        data.FindIdentityProvider(name) is { Type: "Saml" } provider ? provider : null;

    private static IResult SendBack(HttpContext context, SignedTokens tokens, string provider, string relayState, string username)
    {
        var answer = tokens.Create(new JsonObject { ["kind"] = AnswerKind, ["provider"] = provider, ["username"] = username },
            TimeSpan.FromMinutes(5));
        context.Response.Headers.Location = $"{relayState}?SAMLResponse={Uri.EscapeDataString(answer)}";
        return Results.StatusCode(StatusCodes.Status303SeeOther);
    }

    private static IResult Page(string provider, string relayState, string? error) => Results.Content(
        $"""
         <html><body><h1>Sign in to {WebUtility.HtmlEncode(provider)}</h1><p>{WebUtility.HtmlEncode(error)}</p>
         <form method="post" action="/saml/login">
         <input type="hidden" name="provider" value="{WebUtility.HtmlEncode(provider)}">
         <input type="hidden" name="RelayState" value="{WebUtility.HtmlEncode(relayState)}">
         <input name="username"> <input name="password" type="password"> <button>Sign in</button>
         </form></body></html>
         """, "text/html", null, error == null ? StatusCodes.Status200OK : StatusCodes.Status401Unauthorized);
}
