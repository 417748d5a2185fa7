using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Shared.Debug;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    /// <summary>
    /// Auto-update on Linux: the update is a Debian package, verified whole with dpkg-deb and installed
    /// with dpkg.
    /// </summary>
    public class LinuxVersionUpdateLogic : VersionUpdateLogic
    {
        private string _installerPath;

        /// <summary>
        /// A folder of its own under the temp path; the trailing separator lets the downloader create it.
        /// </summary>
        public LinuxVersionUpdateLogic(ISettingsManager settingsManager) : base(settingsManager,
            Path.Combine(Path.GetTempPath(), $"client-update-{Guid.NewGuid():N}") + Path.DirectorySeparatorChar)
        {
        }

        public override bool StartUpdating(out ErrorMessage errorMessage)
        {
            if (!Run("dpkg", out errorMessage, "--install", _installerPath))
            {
                return false;
            }

            Log.Info($"Update '{_installerPath}' installed.");
            SettingsManager.HasPendingVersionUpdate = false;
            return true;
        }

        protected override void OnDownloadComplete(string filePath)
        {
            _installerPath = filePath;
        }

        /// <summary>
        /// Reading the package's contents checks its format and the integrity of its compressed data.
        /// </summary>
        protected override bool VerifyInstaller(string filePath)
        {
            return Run("dpkg-deb", out _, "--contents", filePath);
        }

        private static bool Run(string program, out ErrorMessage errorMessage, params string[] arguments)
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo(program, arguments)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                })!;
                process.BeginOutputReadLine();
                var error = process.StandardError.ReadToEnd().Trim();
                process.WaitForExit();
                Log.Debug($"{program} exited with {process.ExitCode}. {error}");
                errorMessage = process.ExitCode == 0 ? null : new ErrorMessage(error);
                return process.ExitCode == 0;
            }
            catch (Win32Exception e)
            {
                Log.Error($"Failed to run {program}. {e.Message}");
                errorMessage = new ErrorMessage(e.Message);
                return false;
            }
        }
    }
}
