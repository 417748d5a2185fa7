/*
 * Declares platform secure storage keyed by profile id, hostname or distinguished name, covering
 * credentials, OIDC refresh tokens, onboarding cookies, CA and client certificates, profiles and
 * pending profile configurations. A few members have default bodies, so an implementation only has
 * to supply the rest.
 */
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// Platform secure storage access.
/// </summary>
public interface ISecureStorage
{
    void StoreCredentials(Credentials credentials, string profileId);

    Credentials? FetchCredentials(string profileId);

    void RemoveCredentials(string profileId);

    string? FetchOidcRefreshToken(string id);

    void StoreOidcRefreshToken(string id, string data);

    void RemoveOidcRefreshToken(string id);

    void StoreOnBoardingCookie(string key, string value);

    string? FetchOnBoardingCookie(string key);

    void StoreCaCertificate(string hostname, string base64EncodedCaCertificate);

    string? FetchCaCertificate(string hostname, bool useSystemStore);

    void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate);

    string? FetchNextCaCertificate(string hostname);

    void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix);

    void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12);

    string? FetchClientCertificate(string distinguishedName);

    void RemoveClientCertificate(string distinguishedName);

    bool HasCredentials(string profileId)
    {
        // Credentials count as present only when an object is found and its own IsNullOrEmpty
        // check reports it as not empty.
        var creds = FetchCredentials(profileId);
        return creds != null && !creds.IsNullOrEmpty();
    }

    List<string> FetchProfileIds();

    void StoreProfile(string id, string data);

    string? LoadProfile(string id);

    void RemoveProfile(string id);

    void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data);

    IEnumerable<(string configuringCollectiveIdentifier, string data)> GetAndDeleteProfileConfigurations();

    bool HasCertificatePinDialogue => false;

    /// <summary>
    /// The default body throws NotImplementedException, so it can only be called on implementations
    /// that override it.
    /// </summary>
    List<SecureCertificate> FetchAuthenticationCertificates() => throw new NotImplementedException();

    event Action OnReload;

    void Wipe();

    /// <summary>
    /// The default body ignores the blob, so this call does nothing unless an implementation
    /// provides its own.
    /// </summary>
    public void SaveFromBlob(string blob)
    { }
}
