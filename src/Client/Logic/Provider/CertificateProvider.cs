/*
 * Keeps the current CA and VPN certificate strings for a controller connection and raises an event
 * each time either is assigned. The CA certificate is read from secure storage by controller host.
 * When it is absent and allowed, it is fetched from the controller instead, and a pending next CA
 * certificate can be fetched and stored beside it. The VPN certificate is reused from storage, or
 * replaced by generating a key pair, having the controller sign its public key and storing the
 * combined certificate. Callers set CertificationForceUpdate to force that replacement, and a
 * successful signing resets it.
 */
using System.Diagnostics;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Provider
{
    public class CertificateProvider : ICertificateProvider
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        readonly ISecureStorage _secureStorage;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        readonly ITokenProvider _tokenProvider;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        readonly ISslProvider _sslProvider;

        /// <summary>
        /// Backing fields; assign through the properties so that subscribers are notified.
        /// </summary>
        string _caCertificate;
        string _vpnCertificate;

        public event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
        public event CaCertificateInfoUpdated OnCaCertificateUpdated;

        /// <summary>
        /// Uses a default SslProvider for key generation and certificate assembly.
        /// </summary>
        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider)
            : this(secureStorage, tokenProvider, new SslProvider())
        {

        }

        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
        {
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
            _sslProvider = sslProvider;
        }

        public string CaCertificate
        {
            get => _caCertificate;
            // Raises the event on every assignment, even when the value is unchanged or null.
            set
            {
                _caCertificate = value;
                OnCaCertificateUpdated?.Invoke();
            }
        }

        public CertificationForceUpdate CertificationForceUpdate { get; set; }

        public string VpnCertificate
        {
            get => _vpnCertificate;
            // Private, so only RetrieveVpnCertificate and CleanLoginTokens change it, each raising
            // OnVpnCertificateUpdated.
            private set
            {
                _vpnCertificate = value;
                OnVpnCertificateUpdated?.Invoke();
            }
        }

        /// <summary>
        /// Returns null when the certificate came from storage and the fetched certificate
        /// otherwise, so a non-null result tells the caller the certificate is new and not yet
        /// stored here; CaCertificate is set in both cases.
        /// </summary>
        public string RetrieveCaCertificate(ControllerUrl controllerUrl,
            ICaCertificateFetcher fetcher,
            ISecureStorage storage,
            bool throwIfNotStoredInSystem)
        {
            var caCertificate = storage.FetchCaCertificate(controllerUrl.Url.Host, throwIfNotStoredInSystem);

            if (!string.IsNullOrEmpty(caCertificate))
            {
                Log.Info($"CA certificate found in the storage for '{controllerUrl.Url.Host}'.");
                CaCertificate = caCertificate;
                return null;
            }

            // With the flag set, a missing stored certificate is fatal instead of falling back to
            // the controller.
            if (throwIfNotStoredInSystem)
            {
                Log.Warn(
                    $"No CA certificate found in storage. Since Protection Profiles mode is enabled, aborting connection.");
                throw new CertificateInvalidException(false);
            }

            Log.Info($"No CA certificate found in storage. Retrieving from controller.");
            CaCertificate = fetcher.GetCaCertificate(controllerUrl);
            return CaCertificate;
        }

        /// <summary>
        /// A not-found response means no next CA certificate exists and is only logged; any other
        /// failure propagates to the caller.
        /// </summary>
        public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher)
        {
            try
            {
                Log.Info($"Checking next CA certificate.");
                var nextCaCertificate = fetcher.GetNextCaCertificate();
                Log.Info($"Received a next CA certificate. Storing it.");
                _secureStorage.StoreNextCaCertificate(controllerUrl.Url.Host, nextCaCertificate);
            }
            catch (HttpNotFoundException)
            {
                Log.Info($"No next CA certificate in the system.");
            }
        }

        public void CleanLoginTokens()
        {
            // Clearing also raises OnVpnCertificateUpdated.
            VpnCertificate = null;
        }

        /// <summary>
        /// Returns an empty SpaConfig when the site has no SPA key; otherwise the name falls back
        /// to the site Id when no key name is given.
        /// </summary>
        public SpaConfig GetSpa(EntitlementToken entitlementToken)
        {
            var spaToUse = new SpaConfig();
            if (entitlementToken.SiteInfo.SpaKey != null)
            {
                spaToUse.Name = entitlementToken.SiteInfo.SpaKeyName ?? entitlementToken.SiteInfo.Id;
                spaToUse.Key = entitlementToken.SiteInfo.SpaKey;
            }
            return spaToUse;
        }

        /// <summary>
        /// Returns true when a certificate is in place afterwards. A stored certificate wins unless
        /// CertificationForceUpdate is VpnCert. If signing fails, the previously stored value,
        /// possibly null, is restored and false is returned.
        /// </summary>
        public bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName)
        {
            // Assumes a claims token is present; the distinguished name is used only in log
            // messages here.
            var dn = _tokenProvider.ClaimsToken.Info.DistinguishedName;

            var savedCert = storage.FetchClientCertificate(storageName);
            if (!string.IsNullOrEmpty(savedCert) &&
                CertificationForceUpdate != CertificationForceUpdate.VpnCert)
            {
                VpnCertificate = savedCert;
                Log.Info($"VPN certificate found in secure storage for '{dn}'.");
                return true;
            }

            Log.Info(
                (VpnCertificate == null
                    ? $"No VPN certificate found in secure storage for '{dn}'. Generating a new key pair."
                    : $"VPN certificate needs to be updated for '{dn}'. Generating a new key pair."));
            var keyPair = _sslProvider.GenerateKeyPair();

            Log.Info(
                $"A new key pair for VPN certificate was generated. Asking controller to create a certificate out of it.");

            string vpnCertificate;
            if (!SignVpnCertificate(keyPair.PublicKey, out vpnCertificate, fetcher))
            {
                Log.Error($"VPN certificate signing for '{dn}' has failed.");
                VpnCertificate = savedCert;
                return false;
            }

            Log.Info($"New VPN certificate for '{dn}' is retrieved from controller.");
            Log.Debug(vpnCertificate);

            // Reset only after a successful signing, so a failed attempt keeps forcing renewal on
            // the next call.
            CertificationForceUpdate = CertificationForceUpdate.NoUpdate;

            Log.Info($"VPN certificate retrieved for {dn}.");
            // Combines the generated key pair with the signed certificate before it is stored.
            VpnCertificate = _sslProvider.CreateCertificate(keyPair, vpnCertificate);
            _secureStorage.StoreClientCertificate(storageName, VpnCertificate);
            return true;
        }

        static bool SignVpnCertificate(string rsaPublicKey, out string vpnCertificate,
            IVpnCertificateFetcher fetcher)
        {
            vpnCertificate = fetcher.SignVpnCertificate(rsaPublicKey);
            return vpnCertificate != null;
        }

        /// <summary>
        /// Does nothing without a claims token, since the storage name is derived from its
        /// distinguished name.
        /// </summary>
        public void RemoveClientCertificate(ControllerUrl controllerUrl)
        {
            if (_tokenProvider.ClaimsToken == null)
            {
                return;
            }

            var storageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl,
                _tokenProvider.ClaimsToken.Info.DistinguishedName);
            _secureStorage.RemoveClientCertificate(storageName);
        }
    }
}
