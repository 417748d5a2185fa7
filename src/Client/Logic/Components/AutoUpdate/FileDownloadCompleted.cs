namespace Shared.Client.Logic.Components.AutoUpdate
{
    /// <summary>
    /// Raised with the downloaded file's path and whether the update is forced.
    /// </summary>
    public delegate void FileDownloadCompleted(string filePath, bool forceUpdate, bool cachedFile);
}
