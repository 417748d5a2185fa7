using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;

namespace Host;

/// <summary>
/// The service configuration in configuration.json of the data folder. Removing a CA certificate
/// or the admin-controlled collectives edits the secure storage and settings files beside it.
/// </summary>
public class FileConfiguratorManager : IConfiguratorManager
{
    public const string FileName = "configuration.json";

    private const string CredentialsKey = "Credentials";
    private const string AuthenticationCertificateKey = "AuthenticationCertificate";

    private readonly JsonFileStore _store;
    private readonly JsonFileStore _secureStorageStore;
    private readonly JsonFileStore _settingsStore;

    public FileConfiguratorManager(string dataFolder)
    {
        _store = new JsonFileStore(dataFolder, FileName);
        _secureStorageStore = new JsonFileStore(dataFolder, FileSecureStorage.FileName);
        _settingsStore = new JsonFileStore(dataFolder, FileSettingsManager.FileName);
    }

    /// <summary>
    /// Every value is read from the file when asked for, so there is nothing to reload.
    /// </summary>
    public void ReloadConfiguration() => Log.Info("Configuration reloaded.");

    public Uri? ControllerUrl
    {
        get => _store.Get<Uri>(nameof(ControllerUrl));
        set => _store.Set(nameof(ControllerUrl), value);
    }

    public string? PreferredAuthenticationCertificateName
    {
        get => _store.Get<string>(nameof(PreferredAuthenticationCertificateName));
        set => _store.Set(nameof(PreferredAuthenticationCertificateName), value);
    }

    public bool UseLocalComputerCertificateStore
    {
        set => _store.Set(nameof(UseLocalComputerCertificateStore), value);
    }

    public void RemoveControllerUrl() => _store.Remove(nameof(ControllerUrl));

    public void RemoveProfilesControlledByAdminCollectives() =>
        _settingsStore.Remove(nameof(ISettingsManager.ProfilesControlledByAdminCollectives));

    public void RemoveCredentials() => _store.Remove(CredentialsKey);

    public void RemoveCaCert(string? hostname)
    {
        if (!string.IsNullOrEmpty(hostname))
        {
            _secureStorageStore.Remove(FileSecureStorage.CaCertificatePrefix + hostname);
        }
    }

    public void RemoveAuthenticationCertificateName() => _store.Remove(nameof(PreferredAuthenticationCertificateName));

    public void StoreCredentials(Credentials credentials) =>
        _store.Set(CredentialsKey,
            new Dictionary<string, string?> { ["username"] = credentials.Username, ["password"] = credentials.Password });

    /// <summary>
    /// Empty credentials when none are configured.
    /// </summary>
    public Credentials GetCredentials()
    {
        var values = _store.Get<Dictionary<string, string?>>(CredentialsKey);
        var password = values?.GetValueOrDefault("password");
        return new Credentials(values?.GetValueOrDefault("username"), password == null ? null : new SecureBytes(password));
    }

    /// <summary>
    /// Keeps the PKCS#12 file's certificate and returns its name, or null when the file cannot be
    /// read with that password.
    /// </summary>
    public string? StoreAuthenticationCert(string? authenticationCertificatePath, string? authenticationCertificatePassword)
    {
        if (string.IsNullOrEmpty(authenticationCertificatePath))
        {
            return null;
        }

        try
        {
            using var certificate = X509CertificateLoader.LoadPkcs12FromFile(authenticationCertificatePath,
                authenticationCertificatePassword);
            _store.Set(AuthenticationCertificateKey, new Dictionary<string, string?>
            {
                ["thumbprint"] = certificate.Thumbprint,
                ["pkcs12"] = Convert.ToBase64String(File.ReadAllBytes(authenticationCertificatePath)),
                ["password"] = authenticationCertificatePassword
            });
            return certificate.GetNameInfo(X509NameType.SimpleName, false);
        }
        catch (Exception e) when (e is IOException or System.Security.Cryptography.CryptographicException)
        {
            Log.Warn($"Could not store the authentication certificate: {e.Message}");
            return null;
        }
    }

    public SecureCertificate? GetAuthenticationCert()
    {
        var thumbprint = _store.Get<Dictionary<string, string?>>(AuthenticationCertificateKey)?.GetValueOrDefault("thumbprint");
        return thumbprint == null ? null : new SecureCertificate(thumbprint);
    }
}
