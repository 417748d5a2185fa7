/*
 * Callback type that receives the rebuilt site configuration.
 */
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public delegate void SiteConfigUpdatedDelegate(SiteConfig siteConfig);
}
