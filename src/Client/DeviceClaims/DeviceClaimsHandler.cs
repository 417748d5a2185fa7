using System.Diagnostics;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.DeviceClaims;

public class DeviceClaimsHandler : IDeviceClaimsHandler, IDeviceClaimsTokenConsumer
{
    private const string RunScriptCommand = "runScript";
    private static readonly TimeSpan ScriptTimeout = TimeSpan.FromSeconds(30);

    private readonly string _scriptFolder = Path.Combine(Path.GetTempPath(), "device-scripts");

    /// <summary>
    /// The downloaded scripts by name, with the checksum they were downloaded for.
    /// </summary>
    private readonly Dictionary<string, (string Checksum, string Path)> _scripts = new();

    /// <summary>
    /// Raised when the device claims changed and the tokens built on them must be renewed.
    /// </summary>
    public event Action? DeviceClaimsNeedUpdate;

    /// <summary>
    /// Raised with each newly evaluated token.
    /// </summary>
    public event DeviceClaimsUpdatedDelegate? DeviceClaimsUpdated;

    public DeviceClaimsToken? DeviceClaimsToken { get; private set; }

    /// <summary>
    /// With nothing to evaluate there is no token, and the sign-in goes on without one. A
    /// "runScript" claim is the output of the device script its first argument names; a claim of
    /// another command has no value.
    /// </summary>
    public async Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract>? onDemandClaims,
        List<DeviceScriptChecksumContract>? deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadScripts)
    {
        if ((onDemandClaims?.Count ?? 0) == 0 && (deviceScriptChecksums?.Count ?? 0) == 0)
        {
            Log.Debug("No device claims to evaluate.");
            return;
        }

        await Task.Run(() => DownloadScripts(deviceScriptChecksums ?? new List<DeviceScriptChecksumContract>(), downloadScripts));
        var claims = new Dictionary<string, object?>();
        foreach (var claim in onDemandClaims ?? new List<OnDemandClaimContract>())
        {
            claims[claim.Name] = claim.Command == RunScriptCommand && claim.Arguments.Count > 0 &&
                                 _scripts.TryGetValue(claim.Arguments[0], out var script)
                ? await RunScriptAsync(script.Path)
                : null;
        }

        var changed = DeviceClaimsToken != null && !DeviceClaimsToken.Claims.OrderBy(pair => pair.Key)
            .SequenceEqual(claims.OrderBy(pair => pair.Key));
        DeviceClaimsToken = new DeviceClaimsToken(claims);
        Log.Info($"Device claims evaluated. {DeviceClaimsToken}");
        DeviceClaimsUpdated?.Invoke(DeviceClaimsToken);
        if (changed)
        {
            DeviceClaimsNeedUpdate?.Invoke();
        }
    }

    public void CleanUp()
    {
        DeviceClaimsToken = null;
    }

    /// <summary>
    /// Scripts not downloaded yet, or changed since, are fetched by name.
    /// </summary>
    private void DownloadScripts(List<DeviceScriptChecksumContract> checksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadScripts)
    {
        var missing = checksums.Where(checksum => !_scripts.TryGetValue(checksum.Name, out var script) ||
                                                  script.Checksum != checksum.Checksum)
            .Select(checksum => checksum.Name).ToList();
        if (missing.Count == 0)
        {
            return;
        }

        Directory.CreateDirectory(_scriptFolder);
        foreach (var file in downloadScripts(missing))
        {
            var path = Path.Combine(_scriptFolder, Path.GetFileName(file.Name));
            File.WriteAllBytes(path, Convert.FromBase64String(file.Content));
            _scripts[file.Name] = (file.Checksum, path);
            Log.Info($"Device script '{file.Name}' downloaded.");
        }
    }

    /// <summary>
    /// The script's trimmed output; null when it fails or does not end in time.
    /// </summary>
    private static async Task<string?> RunScriptAsync(string path)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("/bin/sh", new[] { path })
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            })!;
            using var timeout = new CancellationTokenSource(ScriptTimeout);
            var output = await process.StandardOutput.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            return process.ExitCode == 0 ? output.Trim() : null;
        }
        catch (Exception e) when (e is OperationCanceledException or System.ComponentModel.Win32Exception or IOException)
        {
            Log.Warn($"Device script '{Path.GetFileName(path)}' failed: {e.Message}");
            return null;
        }
    }
}
