/*
 * Bundles the settings manager, secure storage and platform tools given at construction, so they
 * can be passed around as one object; each is exposed read-only.
 */
using Shared.Client.App.Interfaces;

namespace Shared.Client.App.Configuration;

/// <summary>
/// The platform pieces a session needs.
/// </summary>
public class AppConfiguration
{
    public AppConfiguration(ISettingsManager settingsManager, ISecureStorage secureStorage, IPlatformTools platformTools)
    {
        SettingsManager = settingsManager;
        SecureStorage = secureStorage;
        PlatformTools = platformTools;
    }

    public ISettingsManager SettingsManager { get; }

    public ISecureStorage SecureStorage { get; }

    public IPlatformTools PlatformTools { get; }
}
