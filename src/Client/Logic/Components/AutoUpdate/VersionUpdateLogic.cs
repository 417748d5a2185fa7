/*
 * Base class for update flows that download an installer and then run it. TriggerVersionUpdate
 * calls the subclass hook, announces Downloading and asks the FileDownloader for the file. The
 * downloader's events then arrive on its background task at HandleOnDownloadCompleted or
 * HandleOnDownloadError. A completed file is verified and prepared through overridable hooks, and
 * the pending flag is saved in settings. Then listeners get a Complete result carrying
 * StartUpdating, or the install starts at once when forced. Each failure is reported as an Error
 * state.
 */
using System;
using System.IO;
using Shared.Debug;
using Shared.Utility;
using Shared.Utility.OS;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public abstract class VersionUpdateLogic : IVersionUpdateLogic
    {
        protected readonly ISettingsManager SettingsManager;
        private readonly FileDownloader _fileDownloader;
        protected readonly string InstallerDownloadTempPath;

        protected VersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath) : this(
            settingsManager, installerDownloadTempPath, new FileDownloader(installerDownloadTempPath))
        {
        }

        protected VersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath, FileDownloader fileDownloader)
        {
            InstallerDownloadTempPath = installerDownloadTempPath;

            SettingsManager = settingsManager;
            _fileDownloader = fileDownloader;
            // The handlers are subscribed once here and run on the downloader's background task,
            // not on the caller's thread.
            _fileDownloader.OnDownloadCompleted += HandleOnDownloadCompleted;
            _fileDownloader.OnDownloadErrored += HandleOnDownloadError;
        }

        public abstract bool StartUpdating(out ErrorMessage errorMessage);
        public event UpdateStateChangedDelegate UpdateStateChanged;

        public bool TriggerVersionUpdate(string url, bool forceUpdate)
        {
            // The download starts whatever this hook returns.
            OnTriggerUpdate(url);

            UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Downloading));
            _fileDownloader.Download(url, forceUpdate);

            // True is returned even when Download only logs and skips the request because another
            // download is running or the URL has no file name.
            return true;
        }

        private void HandleOnDownloadCompleted(string filePath, bool forceUpdate, bool cachedFile)
        {
            // For a reused file, the path is rebuilt from InstallerDownloadTempPath plus the file
            // name. For example, ".../setup.msi" becomes InstallerDownloadTempPath/setup.msi.
            string usedFilePath = cachedFile
                ? Path.Combine(InstallerDownloadTempPath, Path.GetFileName(filePath))
                : filePath;
            if (!VerifyInstaller(usedFilePath))
            {
                Log.Warn("Installer was downloaded but not verified");

                try
                {
                    // A missing folder is ignored. Any other delete error propagates into the
                    // downloader, which treats it as a failed download.
                    File.Delete(usedFilePath);
                }
                catch (DirectoryNotFoundException)
                {
                }

                // Clearing the ETag makes the next attempt fetch the body instead of reusing a
                // file with a matching tag.
                _fileDownloader.ClearCache();
                UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
                return;
            }

            Log.Info("Package download finished to '" + usedFilePath + "'");

            try
            {
                OnDownloadComplete(usedFilePath);
            }
            catch (Exception e)
            {
                Log.Error($"Failed to prepare the downloaded installer. {e}");
                UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
                return;
            }

            // The flag is saved before any install starts, so HasPendingVersionUpdate returns true
            // even if the install is declined or fails.
            SettingsManager.HasPendingVersionUpdate = true;

            if (!forceUpdate)
            {
                // Complete state carrying StartUpdating, which lets the receiver decide when to
                // install.
                UpdateStateChanged?.Invoke(new UpdateClientResult(StartUpdating, null));
            }
            else
            {
                // Stop Client and do upgrade installation.
                if (!StartUpdating(out ErrorMessage updateErrorMessage))
                {
                    Log.Error(updateErrorMessage?.Message ?? "Automatic software upgrade failed.");
                    UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
                }
            }
        }

        protected virtual bool OnTriggerUpdate(string url)
        {
            return true;
        }

        protected virtual void OnDownloadComplete(string filePath)
        {
        }

        /// <summary>
        /// The default accepts every file. A subclass returning false causes the file to be
        /// deleted, the ETag cleared and an Error state raised.
        /// </summary>
        protected virtual bool VerifyInstaller(string filePath)
        {
            return true;
        }

        private void HandleOnDownloadError(Exception exception)
        {
            UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
        }

        public bool HasPendingVersionUpdate()
        {
            return SettingsManager.HasPendingVersionUpdate;
        }
    }
}
