/*
 * Downloads one file at a time from a URL into a destination folder on a background task, and
 * reports the result through two events. Download checks the busy flag, creates a missing parent
 * folder, takes the file name from the URL path and hands off to DownloadFile, which starts
 * DownloadFileAsync without awaiting it. The async path reuses an existing file whose ETag still
 * matches the last download. Otherwise it backs up any existing file, streams the new one to disk
 * and logs its size and SHA-256, restoring the backup if anything fails. The busy flag and cached
 * ETag are per instance, while one static HttpClient serves every instance.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Utility.Version;
using Microsoft.VisualStudio.Threading;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public class FileDownloader
    {
        /// <summary>
        /// Every instance shares this client, so the limits and headers set in the static
        /// constructor apply to all downloads.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// Serves as the client's overall request timeout and also as a separate limit on copying
        /// the response body to disk.
        /// </summary>
        private static readonly TimeSpan _timeout = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Folder that receives downloads, with each file named after its URL. It is also deleted
        /// after a failure when UsesTemporaryDirs is set.
        /// </summary>
        private readonly string _downloadDestinationPath;
        /// <summary>
        /// Set by Download and cleared by DownloadFileAsync when it finishes. While it is true,
        /// later Download calls are only logged and do not start.
        /// </summary>
        private bool _downloading;

        /// <summary>
        /// When true, a failed download with no backup to restore also removes the destination
        /// folder.
        /// </summary>
        protected bool UsesTemporaryDirs;

        /// <summary>
        /// ETag of the last completed download. It is null at first and after ClearCache, and while
        /// null the body is always fetched.
        /// </summary>
        private EntityTagHeaderValue _lastETag;

        public FileDownloader(string downloadDestinationPath)
        {
            _downloadDestinationPath = downloadDestinationPath;
        }

        // Once for the shared client, which refuses changes after its first request.
        static FileDownloader()
        {
            Client.MaxResponseContentBufferSize = 450 * 1000 * 1000; // 450 MB, max file size.
            Client.Timeout = _timeout;

            // Some CDNs fail if the User-Agent header is missing or doesn't seem to come from a browser.
            var version = ApplicationVersion.Current() == null ? "" : Regex.Replace(ApplicationVersion.Current()?.Version, @"[^\u0000-\u007F]+", string.Empty);
            var productValue = new ProductHeaderValue("EvsatixClient", version);
            Client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(productValue));
        }

        /// <summary>
        /// Hook called only after Download has created a missing parent folder. It does nothing
        /// here.
        /// </summary>
        public virtual void SetFolderPermission(string path)
        {
        }

        protected virtual void DownloadFile(string url, string filePath, bool forceUpdate)
        {
            // The task is not awaited, so Download returns at once and callers learn the outcome
            // only through the events.
            Task.Run(() => DownloadFileAsync(url, filePath, forceUpdate));
        }

        protected virtual async Task DownloadFileAsync(string url, string filePath, bool forceUpdate)
        {
            if (filePath == null)
            {
                return;
            }

            string previousFilePath = null;

            try
            {
                // A file deleted since (failed verification, cleanup) is downloaded again.
                if (_lastETag != null && File.Exists(filePath))
                {
                    Log.Info($"We already have a file with ETag: {_lastETag}. Downloading file headers only to compare tags.");
                    // A HEAD request fetches only the headers, so the ETag can be compared without
                    // transferring the body.
                    using (var head = await Client.SendAsync(new HttpRequestMessage(HttpMethod.Head, url)))
                    {
                        // A response without an ETag gives null, which never equals the stored
                        // tag, so the file is downloaded again.
                        if (_lastETag.Equals(head.Headers.ETag))
                        {
                            Log.Info("File with same ETag already exists. Skip download but re-trigger update logic.");
                            _downloading = false;
                            // The third argument, true, tells listeners the existing file was
                            // reused rather than freshly downloaded.
                            OnDownloadCompleted?.Invoke(filePath, forceUpdate, true);
                            return;
                        }
                    }
                }

                if (File.Exists(filePath))
                {
                    Log.Info("Same update file exists. Backing it up in case the new download fails.");
                    // For example, "setup.msi" is moved to "setup.msi_backup".
                    previousFilePath = filePath + "_backup";

                    // Any stale backup is deleted first because File.Move fails when the target
                    // already exists.
                    File.Delete(previousFilePath);
                    File.Move(filePath, previousFilePath);
                }

                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed to the file instead of being held in memory.
                using (var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception(
                            $"Download failed with status code '{(int)response.StatusCode} {response.StatusCode}'.");
                    }

                    // CreateNew throws if the file exists. The move above has already cleared this
                    // path.
                    await using var fs = new FileStream(filePath, FileMode.CreateNew);
                    await response.Content.CopyToAsync(fs).WithTimeout(_timeout);
                    // The tag is recorded only after the body is fully written, so a partial
                    // download never becomes the cached tag.
                    _lastETag = response.Headers.ETag;
                }

                long size = new FileInfo(filePath).Length;

                await using (var fs = new FileStream(filePath, FileMode.Open))
                await using (var bs = new BufferedStream(fs))
                {
                    using var sha256 = SHA256.Create();

                    byte[] hash = await sha256.ComputeHashAsync(bs);
                    var formatted = new StringBuilder(2 * hash.Length);
                    foreach (byte b in hash)
                    {
                        // Each byte becomes two lowercase hex digits, so the 32-byte hash is
                        // logged as 64 characters.
                        formatted.AppendFormat("{0:x2}", b);
                    }

                    Log.Info($"Download completed, file is in '{filePath}'. filesize: {size} sha256: {formatted}");
                }

                // Listeners run before the backup is removed. An exception they throw lands in the
                // catch below, which deletes the new file and restores the backup.
                OnDownloadCompleted?.Invoke(filePath, forceUpdate, false);

                if (previousFilePath != null)
                {
                    File.Delete(previousFilePath);
                }
            }
            catch (Exception e)
            {
                _downloading = false;
                Log.Error($"Error during file download. {e}");

                try
                {
                    // The failed or partial file is removed first so the backup can be moved back
                    // under its name.
                    File.Delete(filePath);
                    if (previousFilePath != null)
                    {
                        File.Move(previousFilePath, filePath);
                    }
                    else if (UsesTemporaryDirs)
                    {
                        // Directory.Delete without recursion throws on a non-empty folder. That
                        // exception is caught below and only logged.
                        Directory.Delete(_downloadDestinationPath);
                    }
                }
                catch (Exception exception)
                {
                    Log.Warn($"Failed to delete failed download in {filePath}. {exception.Message}");
                }

                // Raised after cleanup, so listeners see the earlier file already restored.
                OnDownloadErrored?.Invoke(e);
            }

            _downloading = false;
        }

        public void Download(string url, bool forceUpdate)
        {
            if (_downloading)
            {
                Log.Warn("New url is queued while download in progress.");
            }
            else
            {
                _downloading = true;

                string folderPath = _downloadDestinationPath;
                // GetParent returns null for a root path. In that case the request is abandoned
                // and the busy flag is reset.
                var parentDirectory = Directory.GetParent(_downloadDestinationPath);
                if (parentDirectory == null)
                {
                    Log.Error($"Failed to get parent directory for download path: {_downloadDestinationPath}");
                    _downloading = false;
                }
                else
                {
                    if (!parentDirectory.Exists)
                    {
                        parentDirectory.Create();
                        SetFolderPermission(parentDirectory.FullName);
                    }

                    string rawFileName = new Uri(url).LocalPath;
                    string fileName = Path.GetFileName(rawFileName);

                    // A URL whose path ends in "/" yields an empty file name.
                    if (string.IsNullOrWhiteSpace(fileName))
                    {
                        Log.Error($"Download url doesn't contain a filename: '{url}'");
                        _downloading = false;
                        return;
                    }

                    folderPath = Path.Combine(folderPath, fileName);
                    Log.Info($"Starting package download to '{folderPath}' from '{url}'.");

                    DownloadFile(url, folderPath, forceUpdate);
                }
            }
        }

        /// <summary>
        /// Forgets the cached ETag, so the next download fetches the body even when the file
        /// already exists.
        /// </summary>
        public void ClearCache()
        {
            _lastETag = null;
        }

        public event FileDownloadCompleted OnDownloadCompleted;
        public event FileDownloadErrored OnDownloadErrored;
    }
}
