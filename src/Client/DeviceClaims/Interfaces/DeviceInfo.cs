namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// Identifies the device to the controller at sign-in.
/// </summary>
public class DeviceInfo
{
    public string DeviceId { get; set; }

    public string Hostname { get; set; }

    public string Os { get; set; }

    public string OsVersion { get; set; }
}
