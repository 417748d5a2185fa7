/*
 * Contract for a session's certificate store. The retrieval methods take a fetcher that obtains
 * the certificates, and for the CA and VPN certificates also secure storage. Two events announce
 * changes to the VPN and CA certificates, and SiteStatusProvider subscribes to both to rebuild its
 * site configuration. The store also cleans login tokens, removes a controller's client
 * certificate and derives SPA settings for each entitlement token.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// The session's certificates: the controller CA and the VPN client certificate.
    /// </summary>
    public interface ICertificateProvider
    {
        event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
        event CaCertificateInfoUpdated OnCaCertificateUpdated;

        string CaCertificate { get; set; }

        CertificationForceUpdate CertificationForceUpdate { get; set; }

        string VpnCertificate { get; }

        string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem);

        void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher);

        bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName);

        void CleanLoginTokens();

        SpaConfig GetSpa(EntitlementToken entitlementToken);

        void RemoveClientCertificate(ControllerUrl controllerUrl);
    }
}
