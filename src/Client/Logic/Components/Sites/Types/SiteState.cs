namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// A site's tunnel as the driver reports it: down, connected to a gateway, or up once the
    /// gateway reports it ready.
    /// </summary>
    public enum SiteState
    {
        Disconnected,
        Connected,
        Up
    }
}
