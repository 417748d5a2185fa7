using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;

namespace Shared.Client.DeviceClaims;

/// <summary>
/// Device information read from the running system.
/// </summary>
public class SystemInformationProvider : ISystemInformationProvider
{
    /// <summary>
    /// The device id prefers this file and falls back to the machine name when it is missing or
    /// unreadable.
    /// </summary>
    private const string MachineIdPath = "/etc/machine-id";

    public SystemInformationProvider()
    {
        // Built once here; only SetWebInformation replaces it afterwards.
        DeviceInfo = new DeviceInfo
        {
            DeviceId = ReadMachineId() ?? Environment.MachineName,
            Hostname = Environment.MachineName,
            Os = RuntimeInformation.OSDescription,
            OsVersion = Environment.OSVersion.VersionString
        };
    }

    public DeviceInfo DeviceInfo { get; private set; }

    /// <summary>
    /// Loopback adapters are left out. The list is taken once per call, so enumerating the result
    /// twice queries the system only once.
    /// </summary>
    public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .ToList();

    public IEnumerable<string> GetFilteredDnsSuffixes()
    {
        var suffixes = new List<string>();
        foreach (var adapter in GetFilteredNetworkInterfaces())
        {
            try
            {
                var suffix = adapter.GetIPProperties().DnsSuffix;
                // Empty suffixes are skipped, and a suffix shared by several adapters is kept
                // once, in first-seen order.
                if (!string.IsNullOrEmpty(suffix) && !suffixes.Contains(suffix))
                {
                    suffixes.Add(suffix);
                }
            }
            catch (Exception e) when (e is NetworkInformationException or PlatformNotSupportedException)
            {
                // An adapter that cannot report its IP properties is skipped; the others are still
                // read.
                Log.Debug($"No DNS suffix for adapter {adapter.Name}: {e.Message}");
            }
        }

        return suffixes;
    }

    /// <summary>
    /// Counted, as `w` does, from the last input on a terminal session of this machine (a pseudo
    /// terminal's access time); 0 when none is open.
    /// </summary>
    public int GetUserSecondsIdle()
    {
        try
        {
            // Only all-digit names count as terminal sessions; other entries in the directory are
            // skipped.
            var terminals = Directory.EnumerateFiles("/dev/pts").Where(path => Path.GetFileName(path).All(char.IsDigit));
            // With no terminal, the current time stands in for the last input, which gives the 0.
            var lastInput = terminals.Select(File.GetLastAccessTimeUtc).DefaultIfEmpty(DateTime.UtcNow).Max();
            // An access time in the future is clamped to 0. For example, a last input 90.7 s ago
            // gives 90.
            return (int)Math.Max(0, (DateTime.UtcNow - lastInput).TotalSeconds);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A directory that cannot be read counts as not idle.
            return 0;
        }
    }

    /// <summary>
    /// A web UI runs on another device, whose identity then replaces this one's.
    /// </summary>
    public void SetWebInformation(string locale, string os, string deviceId, object browser)
    {
        // The hostname stays this machine's, and the web device's OS version is left empty.
        DeviceInfo = new DeviceInfo
        {
            DeviceId = deviceId,
            Hostname = DeviceInfo.Hostname,
            Os = os,
            OsVersion = string.Empty
        };
    }

    private static string? ReadMachineId()
    {
        try
        {
            // Trimmed so a trailing newline is not part of the id.
            return File.Exists(MachineIdPath) ? File.ReadAllText(MachineIdPath).Trim() : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
