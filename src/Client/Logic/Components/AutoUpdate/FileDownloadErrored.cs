using System;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    /// <summary>
    /// Raised with the exception that stopped an update file download.
    /// </summary>
    public delegate void FileDownloadErrored(Exception exception);
}
