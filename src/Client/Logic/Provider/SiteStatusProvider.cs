using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// Site configuration of one session, rebuilt from the entitlement tokens and certificates
    /// whenever they change, and the site statuses the VPN driver reports.
    /// </summary>
    public class SiteStatusProvider : ISiteStatusProvider, IDisposable
    {
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ControllerUrl _controllerUrl;
        private readonly List<DisconnectedGateway> _disconnectedGateways = new();
        private Sites _sites = new();
        private bool _sitesChanged;

        public event SiteConfigUpdatedDelegate OnSiteConfigUpdated;

        public SiteStatusProvider(ITokenProvider tokenProvider, ICertificateProvider certificateProvider, ControllerUrl controllerUrl)
        {
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
            _controllerUrl = controllerUrl;

            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
            _certificateProvider.OnVpnCertificateUpdated += UpdateSiteConfig;
            _certificateProvider.OnCaCertificateUpdated += UpdateSiteConfig;
        }

        public bool Suspended { get; set; }

        public SiteConfig? SiteConfig { get; private set; }

        public Sites Sites
        {
            get => _sites;
            set
            {
                _sites = value;
                _sitesChanged = true;
            }
        }

        /// <summary>
        /// Returns the current sites; true when they changed since the last call.
        /// </summary>
        public bool GetSitesOnChange(out Sites sites)
        {
            sites = _sites;
            var changed = _sitesChanged;
            _sitesChanged = false;
            return changed;
        }

        /// <summary>
        /// Sites can be deployed when the session is not suspended and a configuration, a usable
        /// claims token and a VPN certificate exist.
        /// </summary>
        public bool ArePrerequisitesFulfilled()
        {
            return !Suspended &&
                   SiteConfig != null &&
                   _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired &&
                   !string.IsNullOrEmpty(_certificateProvider.VpnCertificate);
        }

        public List<DisconnectedGateway> PopDisconnectedSites()
        {
            var disconnected = _disconnectedGateways.ToList();
            _disconnectedGateways.Clear();
            return disconnected;
        }

        public void SetAllSitesDisconnected()
        {
            foreach (var status in _sites.Statuses?.Values ?? Enumerable.Empty<SiteStatus>())
            {
                status.Status = SiteStatus.Disconnected;
            }

            _sitesChanged = true;
        }

        /// <summary>
        /// Rebuilds the configuration from the current entitlement tokens and certificates and
        /// announces it; without entitlement tokens there is none.
        /// </summary>
        public void UpdateSiteConfig()
        {
            var authorizationData = _tokenProvider.AuthorizationData;
            if (authorizationData == null)
            {
                SiteConfig = null;
                return;
            }

            var sites = authorizationData.Tokens.Select(token => SiteParser.CreateSite(token, GetSpaConfigWithMode(token))).ToList();
            SiteConfig = new SiteConfig(sites, _certificateProvider.VpnCertificate, _certificateProvider.CaCertificate)
            {
                DnsServers = _tokenProvider.AuthenticationData?.DnsServers,
                SearchDomains = _tokenProvider.AuthenticationData?.DnsSearchDomains,
                ProxyAutoConfigUrl = authorizationData.ProxyAutoConfigUrl,
                ProxyAutoConfigUrlPersist = authorizationData.ProxyAutoConfigPersist
            };
            Log.Debug($"Site configuration updated. {SiteConfig}");
            OnSiteConfigUpdated?.Invoke(SiteConfig);
        }

        public void Dispose()
        {
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
            _certificateProvider.OnVpnCertificateUpdated -= UpdateSiteConfig;
            _certificateProvider.OnCaCertificateUpdated -= UpdateSiteConfig;
        }

        /// <summary>
        /// SPA is used for a site that has a key when the profile link names a SPA mode.
        /// </summary>
        private SpaConfigWithMode? GetSpaConfigWithMode(EntitlementToken token)
        {
            var spaConfig = _certificateProvider.GetSpa(token);
            return spaConfig.Key != null && _controllerUrl?.Spa != null
                ? new SpaConfigWithMode(spaConfig, _controllerUrl.Spa)
                : null;
        }

        private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
        {
            UpdateSiteConfig();
            return Task.CompletedTask;
        }
    }
}
