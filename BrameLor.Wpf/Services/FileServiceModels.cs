using BrameLor.Application.VFS.Queries.GetFileMetadata;

namespace BrameLor.Wpf.Services;

/// <summary>
/// A file or folder of the drive as the files screen lists it; the id, lock, version and cache
/// state come from the drive's cache when it knows the entry.
/// </summary>
public sealed class FileMetadataDto
{
    public Guid? Id { get; set; }
    public string Name { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    public bool IsDirectory { get; init; }
    public long Size { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime LastModifiedAt { get; init; }
    /// <summary>The <see cref="FileAttributes"/> flags as a number.</summary>
    public uint Attributes { get; init; }
    public bool HasChildren { get; init; }
    public bool IsLocked { get; set; }
    public string? LockedBy { get; set; }
    public int? CurrentVersion { get; set; }
    public bool IsCached { get; set; }
}

/// <summary>
/// The folders and files directly inside one folder of the drive.
/// </summary>
public sealed class DirectoryTreeDto
{
    public string Path { get; init; } = string.Empty;
    public List<FileMetadataDto> Folders { get; init; } = new();
    public List<FileMetadataDto> Files { get; init; } = new();
}

/// <summary>
/// One stored version of a file.
/// </summary>
public sealed class FileVersionInfoDto : FileVersionInfo
{
}

/// <summary>
/// The part of the server's file metadata answer (<c>api/v1/vfs/meta</c>) that lists the versions.
/// </summary>
public sealed class FileMetadataApiResponse
{
    public List<FileVersionInfoDto>? Versions { get; init; }
}

/// <summary>
/// A folder or file just created on the drive.
/// </summary>
public sealed class CreateFileResult
{
    public string VirtualPath { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public bool IsDirectory { get; init; }
    public long Size { get; init; }
    public DateTime CreationTime { get; init; }
    public DateTime LastWriteTime { get; init; }
    public bool HasChildren { get; init; }
}

/// <summary>
/// The outcome of copying a local file onto the drive; a failure carries its message.
/// </summary>
public sealed class UploadResult
{
    public string VirtualPath { get; init; } = string.Empty;
    public long Size { get; init; }
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// A change seen on the mounted drive, in the terms of <see cref="FileSystemWatcher"/>.
/// </summary>
public sealed class FileSystemChangedEventArgs : EventArgs
{
    public FileSystemChangedEventArgs(WatcherChangeTypes changeType, string fullPath, string? name,
        string? oldFullPath, string? oldName)
    {
        ChangeType = changeType;
        FullPath = fullPath;
        Name = name;
        OldFullPath = oldFullPath;
        OldName = oldName;
    }

    public WatcherChangeTypes ChangeType { get; }
    public string FullPath { get; }
    public string? Name { get; }
    public string? OldFullPath { get; }
    public string? OldName { get; }
}

/// <summary>
/// Two versions of a document as text, with the count of lines added and removed between them.
/// </summary>
public sealed class FileDiffResult
{
    public string OldText { get; init; } = string.Empty;
    public string NewText { get; init; } = string.Empty;
    public int AddedLines { get; init; }
    public int RemovedLines { get; init; }
}

/// <summary>
/// What a file's preview shows: its text or its image.
/// </summary>
public sealed class PreviewResult
{
    public ViewModels.Projects.Files.PreviewType Type { get; init; }
    public string? Text { get; init; }
    public byte[]? ImageData { get; init; }
}
