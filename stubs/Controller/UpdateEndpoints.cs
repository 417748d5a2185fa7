// Stand-in for the client-update download server: the update file named in the data file, with an ETag
// of its content, over plain HTTP on a port of its own (the client trusts only the system's CAs, not the
// stand-in's), and its URL for the authorization answer.
using System.Security.Cryptography;
using Microsoft.Net.Http.Headers;

namespace ControllerStub;

public static class UpdateEndpoints
{
    public static void Map(WebApplication app, ControllerData data)
    {
        if (data.ClientUpdate is not { } update)
        {
            return;
        }

        app.MapMethods("/updates/{name}", new[] { HttpMethods.Get, HttpMethods.Head }, (string name) =>
        {
            var path = Path.GetFullPath(update.File);
            if (name != Path.GetFileName(path) || !File.Exists(path))
            {
                return Results.NotFound();
            }

            using var file = File.OpenRead(path);
            var etag = new EntityTagHeaderValue($"\"{Convert.ToHexStringLower(SHA256.HashData(file))}\"");
            return Results.File(path, "application/octet-stream", entityTag: etag);
        });
    }

    /// <summary>
    /// Null unless the data file names an update file.
    /// </summary>
    public static string? Url(WebApplication app, ControllerData data) => data.ClientUpdate is { } update
        ? $"{app.Urls.First(url => url.StartsWith("http:"))}/updates/{Uri.EscapeDataString(Path.GetFileName(update.File))}"
        : null;
}
