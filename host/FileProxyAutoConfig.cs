using Shared.Proxy;

namespace Host;

/// <summary>
/// This machine's proxy settings for the client (the ones a browser would follow) in proxy.json of the data folder.
/// </summary>
public class FileProxyAutoConfig : IProxyAutoConfig
{
    public const string FileName = "proxy.json";

    private readonly JsonFileStore _store;

    public FileProxyAutoConfig(string dataFolder)
    {
        _store = new JsonFileStore(dataFolder, FileName);
    }

    public OsProxyConfig GetOsProxyConfig() => _store.Get<OsProxyConfig>(nameof(OsProxyConfig)) ?? new OsProxyConfig();

    public void SetOsProxyConfig(OsProxyConfig osProxyConfig) => _store.Set(nameof(OsProxyConfig), osProxyConfig);
}
