namespace Shared.Proxy
{
    /// <summary>
    /// One upstream HTTP proxy from the OS settings.
    /// </summary>
    public class HttpProxyConfig
    {
        public bool IsEnabled { get; set; }
        public string Server { get; set; } = string.Empty;
        public int Port { get; set; }
    }
}
