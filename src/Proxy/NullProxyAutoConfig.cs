namespace Shared.Proxy
{
    /// <summary>
    /// For platforms without OS proxy settings: reports none and ignores changes.
    /// </summary>
    public class NullProxyAutoConfig : IProxyAutoConfig
    {
        public OsProxyConfig GetOsProxyConfig()
        {
            return new OsProxyConfig();
        }

        public void SetOsProxyConfig(OsProxyConfig osProxyConfig)
        {
        }
    }
}
