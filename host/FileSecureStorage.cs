/*
 * Keeps the client's secrets as entries of one JSON object in secure-storage.json, read and
 * written through a JsonFileStore, so every call goes to the file at once. Each kind of entry is
 * stored under its own string prefix followed by an id, host name or name. Listing profiles,
 * moving on-boarding cookies and draining profile configurations all scan the file's keys by
 * prefix. Authentication certificates are the exception: they are not in the JSON but are read
 * from PEM files in the certificates folder each time they are fetched.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;

namespace Host;

/// <summary>
/// The secure storage in secure-storage.json of the data folder (readable by its owner only).
/// </summary>
public class FileSecureStorage : ISecureStorage
{
    /// <summary>
    /// Public so that FileConfiguratorManager can open a second JsonFileStore on the same file to
    /// remove CA certificates.
    /// </summary>
    public const string FileName = "secure-storage.json";

    /// <summary>
    /// Each prefix ends in a colon, so "profile:" never matches a "profileConfiguration:" key when
    /// FetchProfileIds scans by prefix.
    /// </summary>
    private const string CredentialsPrefix = "credentials:";
    private const string OidcRefreshTokenPrefix = "oidcRefreshToken:";
    private const string OnBoardingCookiePrefix = "onBoardingCookie:";
    /// <summary>
    /// Public because FileConfiguratorManager.RemoveCaCert builds the same key to delete a host's
    /// CA certificate.
    /// </summary>
    public const string CaCertificatePrefix = "caCertificate:";
    private const string NextCaCertificatePrefix = "nextCaCertificate:";
    private const string ClientCertificatePrefix = "clientCertificate:";
    private const string ProfilePrefix = "profile:";
    private const string ProfileConfigurationPrefix = "profileConfiguration:";

    private readonly JsonFileStore _store;
    private readonly string _certificatesFolder;

    public FileSecureStorage(string dataFolder)
    {
        _store = new JsonFileStore(dataFolder, FileName);
        // The folder is not created here; FetchAuthenticationCertificates treats a missing folder
        // as holding no certificates.
        _certificatesFolder = Path.Combine(dataFolder, "certificates");
    }

    /// <summary>
    /// Never raised: nothing else changes the file.
    /// </summary>
    public event Action? OnReload;

    /// <summary>
    /// Stored as a dictionary with the names "username" and "password", which FetchCredentials
    /// reads back.
    /// </summary>
    public void StoreCredentials(Credentials credentials, string profileId) =>
        _store.Set(CredentialsPrefix + profileId,
            new Dictionary<string, string?> { ["username"] = credentials.Username, ["password"] = credentials.Password });

    public Credentials? FetchCredentials(string profileId)
    {
        var values = _store.Get<Dictionary<string, string?>>(CredentialsPrefix + profileId);
        // A profile with no entry yields null, unlike FileConfiguratorManager.GetCredentials,
        // which returns empty credentials.
        if (values == null)
        {
            return null;
        }

        // Only a stored password is wrapped in SecureBytes; without one the credentials carry a
        // null password.
        var password = values.GetValueOrDefault("password");
        return new Credentials(values.GetValueOrDefault("username"), password == null ? null : new SecureBytes(password));
    }

    public void RemoveCredentials(string profileId) => _store.Remove(CredentialsPrefix + profileId);

    public string? FetchOidcRefreshToken(string id) => _store.Get<string>(OidcRefreshTokenPrefix + id);

    public void StoreOidcRefreshToken(string id, string data) => _store.Set(OidcRefreshTokenPrefix + id, data);

    public void RemoveOidcRefreshToken(string id) => _store.Remove(OidcRefreshTokenPrefix + id);

    public void StoreOnBoardingCookie(string key, string value) => _store.Set(OnBoardingCookiePrefix + key, value);

    public string? FetchOnBoardingCookie(string key) => _store.Get<string>(OnBoardingCookiePrefix + key);

    public void StoreCaCertificate(string hostname, string base64EncodedCaCertificate) =>
        _store.Set(CaCertificatePrefix + hostname, base64EncodedCaCertificate);

    /// <summary>
    /// There is no system store here: only the certificates stored in the file are found.
    /// </summary>
    public string? FetchCaCertificate(string hostname, bool useSystemStore) =>
        _store.Get<string>(CaCertificatePrefix + hostname);

    public void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate) =>
        _store.Set(NextCaCertificatePrefix + hostname, base64EncodedCaCertificate);

    public string? FetchNextCaCertificate(string hostname) => _store.Get<string>(NextCaCertificatePrefix + hostname);

    /// <summary>
    /// The next CA certificate becomes the current one, and the on-boarding cookies move from the
    /// old CA's prefix to the new one's.
    /// </summary>
    public void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix)
    {
        var nextCaCertificate = FetchNextCaCertificate(hostname);
        // With no next certificate stored, the current one is kept and only the cookies move.
        if (nextCaCertificate != null)
        {
            // Storing before removing means a failure in between leaves both entries rather than
            // neither; after the removal a second call changes no certificate.
            StoreCaCertificate(hostname, nextCaCertificate);
            _store.Remove(NextCaCertificatePrefix + hostname);
        }

        // For example, with previous prefix "old-" and next prefix "new-", the key
        // "onBoardingCookie:old-session" becomes "onBoardingCookie:new-session".
        var oldCookiePrefix = OnBoardingCookiePrefix + previousOnBoardingPrefix;
        // Keys returns a list copied from the file, so removing and adding entries inside the loop
        // does not disturb the enumeration, and renamed keys are not visited again.
        foreach (var key in _store.Keys().Where(key => key.StartsWith(oldCookiePrefix, StringComparison.Ordinal)))
        {
            var cookie = _store.Get<string>(key);
            // Removing before setting means that when both prefixes are equal the cookie is
            // written back under its own key instead of being lost.
            _store.Remove(key);
            _store.Set(OnBoardingCookiePrefix + nextOnBoardingPrefix + key[oldCookiePrefix.Length..], cookie);
        }
    }

    public void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12) =>
        _store.Set(ClientCertificatePrefix + distinguishedName, base64EncodedPkcs12);

    public string? FetchClientCertificate(string distinguishedName) =>
        _store.Get<string>(ClientCertificatePrefix + distinguishedName);

    public void RemoveClientCertificate(string distinguishedName) => _store.Remove(ClientCertificatePrefix + distinguishedName);

    /// <summary>
    /// Strips the prefix, so the key "profile:42" yields the id "42".
    /// </summary>
    public List<string> FetchProfileIds() =>
        _store.Keys().Where(key => key.StartsWith(ProfilePrefix, StringComparison.Ordinal))
            .Select(key => key[ProfilePrefix.Length..]).ToList();

    public void StoreProfile(string id, string data) => _store.Set(ProfilePrefix + id, data);

    public string? LoadProfile(string id) => _store.Get<string>(ProfilePrefix + id);

    public void RemoveProfile(string id) => _store.Remove(ProfilePrefix + id);

    public void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data) =>
        _store.Set(ProfileConfigurationPrefix + configuringCollectiveIdentifier, data);

    public IEnumerable<(string configuringCollectiveIdentifier, string data)> GetAndDeleteProfileConfigurations()
    {
        // Built into a list so that every entry is read and deleted at the call, even if the
        // caller never enumerates the result.
        var configurations = new List<(string, string)>();
        foreach (var key in _store.Keys().Where(key => key.StartsWith(ProfileConfigurationPrefix, StringComparison.Ordinal)))
        {
            var data = _store.Get<string>(key);
            // Each configuration is consumed by this call; an entry whose value reads as null is
            // deleted without being returned.
            _store.Remove(key);
            if (data != null)
            {
                configurations.Add((key[ProfileConfigurationPrefix.Length..], data));
            }
        }

        return configurations;
    }

    /// <summary>
    /// The user's certificates: the PEM pairs name.crt and name.key in the certificates folder of the
    /// data folder. A key in encrypted PKCS#8 is opened with the PIN.
    /// </summary>
    public List<SecureCertificate> FetchAuthenticationCertificates()
    {
        var certificates = new List<SecureCertificate>();
        // Only *.crt files are considered, and a missing folder gives an empty list.
        foreach (var certificatePath in Directory.Exists(_certificatesFolder) ? Directory.GetFiles(_certificatesFolder, "*.crt") : [])
        {
            // The key file has the same base name, so "vpn.crt" is paired with "vpn.key".
            var keyPath = Path.ChangeExtension(certificatePath, ".key");
            try
            {
                // This copy is loaded only to read the thumbprint and name and is disposed at the
                // end of the iteration; the certificate with its key is loaded later by the
                // factory below.
                using var certificate = X509Certificate2.CreateFromPem(File.ReadAllText(certificatePath));
                // A missing key file throws an IOException here, so that pair is skipped; the PEM
                // label decides whether a PIN is needed.
                var encrypted = File.ReadAllText(keyPath).Contains("ENCRYPTED PRIVATE KEY", StringComparison.Ordinal);
                // The factory captures the paths and reads both files when it is called, so it
                // sees them as they are then, not as they were when listed.
                certificates.Add(new SecureCertificate(certificate.Thumbprint,
                    certificate.GetNameInfo(X509NameType.SimpleName, false), encrypted, pin => encrypted
                        ? X509Certificate2.CreateFromEncryptedPemFile(certificatePath, pin, keyPath)
                        : X509Certificate2.CreateFromPemFile(certificatePath, keyPath)));
            }
            catch (Exception e) when (e is IOException or CryptographicException)
            {
                // One unreadable pair is logged and skipped; the other certificates are still
                // returned.
                Log.Warn($"Certificate '{certificatePath}' cannot be read: {e.Message}");
            }
        }

        return certificates;
    }

    /// <summary>
    /// Empties the whole JSON object, profiles included; the PEM files in the certificates folder
    /// are left as they are.
    /// </summary>
    public void Wipe() => _store.Clear();
}
