namespace Shared.Client.Logic.Settings;

public static class SystemSettings
{
    /// <summary>
    /// Device claims are sent to the controller before each entitlement token update.
    /// </summary>
    public static bool DeviceFingerprintEnabled { get; } = true;
}
