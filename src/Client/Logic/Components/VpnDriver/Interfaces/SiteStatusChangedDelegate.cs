/*
 * Handler signature for new Sites state plus ip4 and ip6 strings, either possibly null.
 */
namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    public delegate void SiteStatusChangedDelegate(Sites.Types.Sites sites, string? ip4, string? ip6);
}
