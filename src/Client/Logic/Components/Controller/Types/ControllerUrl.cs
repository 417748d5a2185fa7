namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// A controller's base URL and the SPA mode its profile link names.
/// </summary>
public class ControllerUrl
{
    public ControllerUrl(Uri url, string? spa)
    {
        Url = url;
        Spa = spa;
    }

    public Uri Url { get; }

    public string? Spa { get; }

    public override string ToString() => Url.ToString();
}
