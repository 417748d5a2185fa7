namespace Shared.Proxy
{
    /// <summary>
    /// Reads and writes the user's OS proxy settings.
    /// </summary>
    public interface IProxyAutoConfig
    {
        OsProxyConfig GetOsProxyConfig();

        void SetOsProxyConfig(OsProxyConfig osProxyConfig);
    }
}
