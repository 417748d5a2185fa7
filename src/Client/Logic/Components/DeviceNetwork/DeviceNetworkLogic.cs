/*
 * Tracks the device's usable IP addresses and whether a trusted DNS suffix is present, and turns
 * changes into OnIpAddressChange, OnSuspend and OnResume events. Initialize records the starting
 * address set and subscribes to OS address-change notifications, which only shorten the wait
 * before the next check. All comparison happens in Process, which the owner calls repeatedly and
 * which acts only when the retry timer has expired. Initialize must run before Process, because
 * the stored address set is null until then.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.Logic.Components.DeviceNetwork;

/// <summary>
/// Initialize, Process and ResetTimeout have empty default bodies, so an implementation that does
/// not override them gets no-ops.
/// </summary>
public interface IDeviceNetworkLogic : IDisposable
{
    event Suspend?       OnSuspend;
    event Resume?        OnResume;
    event IpAddressChange? OnIpAddressChange;

    void Initialize()
    {
    }

    void Process(Time currentTime)
    {
    }

    void ResetTimeout(int? addSeconds = null)
    {
    }
}

public class DeviceNetworkLogic : IDeviceNetworkLogic
{
    private readonly ITokenProvider _tokenProvider;
    private readonly SiteStatusProvider _siteStatusProvider;
    private readonly ISystemInformationProvider _systemInformationProvider;

    private readonly RetryTimer _checkDeviceNetworkRetryTimer;
    private bool _suspended;
    /// <summary>
    /// Holds (lower-cased adapter description, address text) pairs from the last accepted scan.
    /// </summary>
    private HashSet<(string Name, string IpAddress)> _adapterIps = null!;
    /// <summary>
    /// Static, so the last warned error text is shared by every instance when deciding whether to
    /// warn again.
    /// </summary>
    private static string? _loggedErrorMessage;

    private const int NetworkCheckFrequency = 30;
    private NetworkChangeSubscription _networkChangeSubscription = null!;

    public event Suspend? OnSuspend;
    public event Resume? OnResume;
    public event IpAddressChange? OnIpAddressChange;

    public DeviceNetworkLogic(ITokenProvider tokenProvider, SiteStatusProvider siteStatusProvider, ISystemInformationProvider systemInformationProvider)
    {
        _tokenProvider = tokenProvider;
        _siteStatusProvider = siteStatusProvider;
        _systemInformationProvider = systemInformationProvider;

        _checkDeviceNetworkRetryTimer = new RetryTimer(NetworkCheckFrequency);
    }

    public void Initialize()
    {
        Log.Debug("Getting initial network info.");
        _adapterIps = GetValidAdapterIps();
        Log.Info("Initial network: " + string.Join(", ", _adapterIps));
        // A notification only resets the retry timer so that Process checks again soon; it
        // compares nothing itself.
        _networkChangeSubscription = new NetworkChangeSubscription(() => ResetTimeout());
    }

    /// <summary>
    /// Any exception while enumerating adapters yields an empty set, which Process does not treat
    /// as a change.
    /// </summary>
    private HashSet<(string Name, string IpAddress)> GetValidAdapterIps()
    {
        try
        {
            var allAdapterIps = new HashSet<(string, string)>();

            var filteredNetworkInterfaces = _systemInformationProvider.GetFilteredNetworkInterfaces();
            foreach (var adapter in filteredNetworkInterfaces)
            {
                Log.Debug($"Checking adapter {adapter.Name}.");
                // The pair uses the lower-cased description, while log lines use the adapter name.
                var adapterLowerCaseName = adapter.Description.ToLower();
                if (adapter.OperationalStatus != OperationalStatus.Up)
                {
                    Log.Debug($"Adapter {adapter.Name} is ignored.");
                    continue;
                }

                foreach (var ip in adapter.GetIPProperties().UnicastAddresses)
                {
                    Log.Debug($"Processing address {ip.Address} for adapter {adapter.Name}.");
                    var bytes = ip.Address.GetAddressBytes();
                    var stringAddress = ip.Address.ToString();

                    switch (ip.Address.AddressFamily)
                    {
                        case AddressFamily.InterNetwork when stringAddress.StartsWith("0.") || stringAddress.StartsWith("127.") || stringAddress.StartsWith("169.254.") ||
                                                             stringAddress == "255.255.255.255" || (bytes[0] & 0xF0) == 0xE0:
                        case AddressFamily.InterNetworkV6
                            when bytes.All(x => x == 0) || stringAddress == "::1" || (bytes[0] == 0xFE && (bytes[1] & 0xC0) == 0x80) || stringAddress.StartsWith("2001::"):
                            continue;
                        case not AddressFamily.InterNetworkV6 and not AddressFamily.InterNetwork:
                            continue;
                        default:
                            allAdapterIps.Add((adapterLowerCaseName, stringAddress));
                            break;
                    }
                }
            }
            return allAdapterIps;
        }
        catch (Exception e)
        {
            Log.Warn($"GetValidAdapterIps exception: {e}");
            return new HashSet<(string, string)>();
        }
    }

    public void Process(Time currentTime)
    {
        // While the site provider reports suspension that this component did not cause, no check
        // runs and the timer is not restarted.
        if (_siteStatusProvider.Suspended && !_suspended)
        {
            return;
        }

        if (!_checkDeviceNetworkRetryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        var newIps = GetValidAdapterIps();
        // An empty scan never replaces the stored set, so a failed scan raises no event, and a
        // network that comes back with the same addresses does not look changed.
        if (newIps.Any() && !_adapterIps.SetEquals(newIps))
        {
            Log.Info($"Device IP address has changed.\nBefore: {string.Join(", ", _adapterIps)}\n" + $"After: {string.Join(", ", newIps)}");
            _adapterIps = newIps;

            OnIpAddressChange?.Invoke();
        }

        _checkDeviceNetworkRetryTimer.RestartTimer(currentTime);

        var trustedDnsSuffixString = _tokenProvider.AuthorizationData?.TrustedNetworkCheckDnsSuffix;
        Log.Debug($"Checking trusted DNS Suffix '{trustedDnsSuffixString}'.");
        // Suffix matches are logged only while not suspended, which keeps repeated checks on a
        // trusted network quiet.
        var containsTrustedSuffix = IsDnsSuffixPresent(trustedDnsSuffixString, !_suspended);

        // Only transitions raise events: OnSuspend when a trusted suffix first appears, and
        // OnResume when it is gone. A failed lookup counts as gone.
        if (containsTrustedSuffix)
        {
            // Connected to trusted network. Suspend.
            if (_suspended)
            {
                return;
            }

            Log.Info("Running on a trusted network. Suspending.");
            OnSuspend?.Invoke();
            _suspended = true;
        }
        else if (_suspended)
        {
            Log.Info("Running on an untrusted network. Resuming.");
            OnResume?.Invoke();
            _suspended = false;
        }
    }

    private bool IsDnsSuffixPresent(string? trustedDnsSuffix, bool logWhatYouFind)
    {
        try
        {
            return _systemInformationProvider.GetFilteredDnsSuffixes().ContainsMatchingDnsSuffix(trustedDnsSuffix, logWhatYouFind);
        }
        catch (Exception e)
        {
            // The text includes the exception message, so a different failure warns again, while a
            // repeat of the last warned one goes to debug.
            var errorMessage = $"Error when trying to check if DnsSuffix is set to verify if running in a trusted network. {e.Message}";

            // Only print the error the first time as it might happen a lot
            if (errorMessage != _loggedErrorMessage) 
            {
                _loggedErrorMessage = errorMessage;
                Log.Warn(errorMessage);
            }
            else
            {
                Log.Debug(errorMessage);
            }

            return false;
        }
    }

    public void ResetTimeout(int? addSeconds = null)
    {
        // Called with no argument by the network change subscription, which gives a buffer of 3.
        _checkDeviceNetworkRetryTimer.Reset();
        _checkDeviceNetworkRetryTimer.AddTimeoutBuffer(addSeconds ?? 3);
    }

    public void Dispose()
    {
        // Null-conditional because the subscription exists only after Initialize.
        _networkChangeSubscription?.Dispose();
    }
}
