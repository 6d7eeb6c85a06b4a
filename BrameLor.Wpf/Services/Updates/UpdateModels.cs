/*
 * Four immutable EventArgs types carry update notifications: an available update with its current
 * and new versions, size and delta flag; download progress; a finished download; and an error.
 * Each constructor copies its arguments into get-only properties without checking them.
 */
using System;

namespace BrameLor.Wpf.Services.Updates;

public class UpdateAvailableEventArgs : EventArgs
{
    public Version CurrentVersion { get; }
    public Version NewVersion { get; }
    public long UpdateSizeBytes { get; }
    public bool IsDeltaUpdate { get; }

    public UpdateAvailableEventArgs(Version currentVersion, Version newVersion, long updateSizeBytes, bool isDeltaUpdate)
    {
        CurrentVersion = currentVersion;
        NewVersion = newVersion;
        UpdateSizeBytes = updateSizeBytes;
        IsDeltaUpdate = isDeltaUpdate;
    }
}

public class UpdateProgressEventArgs : EventArgs
{
    /// <summary>
    /// This value is passed in as given and is not computed from BytesDownloaded and TotalBytes, so
    /// the three may disagree.
    /// </summary>
    public int ProgressPercentage { get; }
    public long BytesDownloaded { get; }
    public long TotalBytes { get; }

    public UpdateProgressEventArgs(int progressPercentage, long bytesDownloaded, long totalBytes)
    {
        ProgressPercentage = progressPercentage;
        BytesDownloaded = bytesDownloaded;
        TotalBytes = totalBytes;
    }
}

public class UpdateDownloadedEventArgs : EventArgs
{
    public Version Version { get; }

    public UpdateDownloadedEventArgs(Version version)
    {
        Version = version;
    }
}

public class UpdateErrorEventArgs : EventArgs
{
    public string ErrorMessage { get; }
    public Exception? Exception { get; }

    /// <summary>
    /// When only a message is given, Exception stays null.
    /// </summary>
    public UpdateErrorEventArgs(string errorMessage, Exception? exception = null)
    {
        ErrorMessage = errorMessage;
        Exception = exception;
    }
}
