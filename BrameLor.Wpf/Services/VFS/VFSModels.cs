using System;
using System.IO;

namespace BrameLor.Wpf.Services.VFS;

// Модели
public class VirtualFileInfo
{
    /// <summary>
    /// Path inside the virtual drive. Name holds the last segment separately, and nothing here
    /// keeps the two in sync.
    /// </summary>
    public string VirtualPath { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public long Size { get; set; }
    /// <summary>
    /// Timestamps default to the moment of construction in UTC, so an object built without server
    /// data shows "now" rather than DateTime.MinValue.
    /// </summary>
    public DateTime CreationTime { get; set; } = DateTime.UtcNow;
    public DateTime LastWriteTime { get; set; } = DateTime.UtcNow;
    public DateTime LastAccessTime { get; set; } = DateTime.UtcNow;
    public bool IsDirectory { get; set; }
    public FileAttributes Attributes { get; set; } = FileAttributes.Normal;
    /// <summary>
    /// Null for entries with no server-side file, such as directories or items not yet uploaded.
    /// </summary>
    public Guid? FileId { get; set; }
    public Guid? ProjectId { get; set; }
    /// <summary>
    /// Nullable so that "no version known" is distinct from version 0.
    /// </summary>
    public int? Version { get; set; }
    public bool IsCached { get; set; }
    public bool IsLocked { get; set; }
    /// <summary>
    /// Empty string when not locked; read it together with IsLocked rather than testing for
    /// emptiness alone.
    /// </summary>
    public string LockedByUser { get; set; } = string.Empty;
}

public class VirtualFileLockInfo
{
    /// <summary>
    /// Identifies this lock instance, so releasing a lock can target it even if the same path is
    /// locked again later.
    /// </summary>
    public Guid LockId { get; set; }
    public string VirtualPath { get; set; } = string.Empty;
    public string LockedByUser { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    /// <summary>
    /// LockedAt has no default, so an unset value is DateTime.MinValue.
    /// </summary>
    public DateTime LockedAt { get; set; }
}

/// <summary>
/// Событие операции с файлом для статистики
/// </summary>
public class FileOperationEventArgs : EventArgs
{
    public FileOperationType OperationType { get; set; }
    public string VirtualPath { get; set; } = string.Empty;
    public bool Success { get; set; }
    public TimeSpan Duration { get; set; }
    /// <summary>
    /// Null on success; Success is a separate flag and is not derived from this field.
    /// </summary>
    public Exception? Error { get; set; }
    public string? Details { get; set; }
}

/// <summary>
/// Событие передачи больших файлов
/// </summary>
public class LargeFileTransferEventArgs : EventArgs
{
    public string FileName { get; set; } = string.Empty;
    public long FileSize { get; set; }
    /// <summary>
    /// Null while the transfer is still running or when no duration was measured.
    /// </summary>
    public TimeSpan? Duration { get; set; }
    public bool IsError { get; set; }
}

/// <summary>
/// Событие прогресса скачивания файла
/// </summary>
public class FileDownloadProgressEventArgs : EventArgs
{
    public string VirtualPath { get; set; } = string.Empty;
    public long BytesRead { get; set; }
    /// <summary>
    /// Progress ratio is BytesRead / TotalBytes; guard against TotalBytes being 0 before dividing,
    /// for example for empty files or an unknown length.
    /// </summary>
    public long TotalBytes { get; set; }
    /// <summary>
    /// IsCompleted and IsError are independent flags, so a final event may set both.
    /// </summary>
    public bool IsCompleted { get; set; }
    public bool IsError { get; set; }
}

/// <summary>
/// Качество сети - определяет оптимальные параметры синхронизации
/// </summary>
public class NetworkQuality
{
    /// <summary>
    /// Тип сети (LAN, VPN, WAN, etc.)
    /// </summary>
    public NetworkType NetworkType { get; set; }

    /// <summary>
    /// Пропускная способность (Mbps)
    /// </summary>
    public int BandwidthMbps { get; set; }

    /// <summary>
    /// Латентность (ms)
    /// </summary>
    public int LatencyMs { get; set; }

    /// <summary>
    /// Сервер доступен/недоступен
    /// </summary>
    public bool IsServerReachable { get; set; }

    /// <summary>
    /// Time of measurement
    /// </summary>
    public DateTime MeasuredAt { get; set; }

    /// <summary>
    /// Network quality score (0-100, higher is better)
    /// </summary>
    public int QualityScore { get; set; }
}

/// <summary>
/// Статус VFS драйвера
/// </summary>
public class VFSStatusEventArgs : EventArgs
{
    public bool IsRunning { get; set; }
    /// <summary>
    /// Null when the driver is not mounted or the mount point is not yet known.
    /// </summary>
    public string? MountPoint { get; set; }
    public string? Message { get; set; }
    public Exception? Error { get; set; }
}
