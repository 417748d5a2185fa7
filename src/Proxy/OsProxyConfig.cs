using System;
using System.Net.Http;
using Shared.Debug;

namespace Shared.Proxy
{
    /// <summary>
    /// The user's OS proxy settings. ProxyOverride is a ';'-separated list of hosts that bypass
    /// the proxy, where "&lt;local&gt;" stands for plain host names.
    /// </summary>
    public class OsProxyConfig
    {
        private static readonly TimeSpan _downloadTimeout = TimeSpan.FromSeconds(10);

        public string AutoConfigUrl { get; set; } = string.Empty;
        public bool IsAutoConfigUrlEnabled { get; set; }
        public HttpProxyConfig HttpProxy { get; set; } = new HttpProxyConfig();
        public int TotalProxies { get; set; }
        public string ProxyOverride { get; set; } = string.Empty;

        /// <summary>
        /// Downloads the PAC script at AutoConfigUrl; empty when there is none or it cannot be had.
        /// </summary>
        public string GetProxyAutoConfigScript()
        {
            if (!IsAutoConfigUrlEnabled || string.IsNullOrEmpty(AutoConfigUrl))
            {
                return string.Empty;
            }

            try
            {
                using var client = new HttpClient { Timeout = _downloadTimeout };
                return client.GetStringAsync(AutoConfigUrl).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Log.Warn($"Could not download the proxy auto config script from '{AutoConfigUrl}': {e.Message}");
                return string.Empty;
            }
        }
    }
}
