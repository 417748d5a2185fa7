using System.Net.NetworkInformation;

namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// What the client knows about the device it runs on.
/// </summary>
public interface ISystemInformationProvider
{
    DeviceInfo DeviceInfo { get; }

    /// <summary>
    /// The network adapters that matter for address changes (no loopback).
    /// </summary>
    IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces();

    /// <summary>
    /// The DNS suffixes of those adapters.
    /// </summary>
    IEnumerable<string> GetFilteredDnsSuffixes();

    /// <summary>
    /// Seconds since the user's last input on this device.
    /// </summary>
    int GetUserSecondsIdle();

    /// <summary>
    /// The environment a web UI reports for the device it runs on.
    /// </summary>
    void SetWebInformation(string locale, string os, string deviceId, object browser);
}
