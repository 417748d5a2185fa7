using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// What the UI shows about the signed-in session.
/// </summary>
public class SessionDetails
{
    public string? Username { get; set; }

    public bool Suspended { get; set; }

    public bool SuspendedByPolicy { get; set; }

    public bool PortalBannerShown { get; set; }

    public List<Site> Sites { get; set; } = new();
}
