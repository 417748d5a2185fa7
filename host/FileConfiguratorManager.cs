using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;

namespace Host;

/// <summary>
/// The service configuration in configuration.json of the data folder. The controller URL is the
/// settings' one (settings.json), which the setup turns into a profile when there is none; removing a
/// CA certificate or the admin-controlled collectives edits the secure storage and settings files too.
/// The local computer store is the data folder's certificates folder.
/// </summary>
public class FileConfiguratorManager : IConfiguratorManager
{
    public const string FileName = "configuration.json";

    private const string CredentialsKey = "Credentials";
    private const string AuthenticationCertificateKey = "AuthenticationCertificate";

    private readonly JsonFileStore _store;
    private readonly JsonFileStore _secureStorageStore;
    private readonly JsonFileStore _settingsStore;
    private readonly FileSecureStorage _secureStorage;

    public FileConfiguratorManager(string dataFolder)
    {
        _store = new JsonFileStore(dataFolder, FileName);
        _secureStorageStore = new JsonFileStore(dataFolder, FileSecureStorage.FileName);
        _settingsStore = new JsonFileStore(dataFolder, FileSettingsManager.FileName);
        _secureStorage = new FileSecureStorage(dataFolder);
    }

    /// <summary>
    /// Every value is read from the file when asked for, so there is nothing to reload.
    /// </summary>
    public void ReloadConfiguration() => Log.Info("Configuration reloaded.");

    public Uri? ControllerUrl
    {
        get => _settingsStore.Get<Uri>(nameof(ISettingsManager.ControllerUrl));
        set => _settingsStore.Set(nameof(ISettingsManager.ControllerUrl), value);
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

    public void RemoveControllerUrl() => _settingsStore.Remove(nameof(ISettingsManager.ControllerUrl));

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

    /// <summary>
    /// The stored authentication certificate goes with its name.
    /// </summary>
    public void RemoveAuthenticationCertificateName()
    {
        _store.Remove(nameof(PreferredAuthenticationCertificateName));
        _store.Remove(AuthenticationCertificateKey);
    }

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
            var name = certificate.GetNameInfo(X509NameType.SimpleName, false);
            _store.Set(AuthenticationCertificateKey, new Dictionary<string, string?>
            {
                ["thumbprint"] = certificate.Thumbprint,
                ["name"] = name,
                ["pkcs12"] = Convert.ToBase64String(File.ReadAllBytes(authenticationCertificatePath)),
                ["password"] = authenticationCertificatePassword
            });
            return name;
        }
        catch (Exception e) when (e is IOException or System.Security.Cryptography.CryptographicException)
        {
            Log.Warn($"Could not store the authentication certificate: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Its key is opened with the stored password, so it asks for no PIN.
    /// </summary>
    public SecureCertificate? GetAuthenticationCert()
    {
        var values = _store.Get<Dictionary<string, string?>>(AuthenticationCertificateKey);
        if (values?.GetValueOrDefault("thumbprint") is not { } thumbprint || values.GetValueOrDefault("pkcs12") is not { } pkcs12)
        {
            return null;
        }

        return new SecureCertificate(thumbprint, values.GetValueOrDefault("name"), false,
            _ => X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(pkcs12), values.GetValueOrDefault("password")));
    }

    public List<SecureCertificate> GetLocalComputerCertificates() =>
        _store.Get<bool>(nameof(UseLocalComputerCertificateStore)) ? _secureStorage.FetchAuthenticationCertificates() : [];
}
