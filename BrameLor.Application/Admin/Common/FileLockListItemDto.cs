using System;

namespace BrameLor.Application.Admin.Common;

/// <summary>
/// Represents a summary of an active file lock for display in Admin lists.
/// </summary>
public record FileLockListItemDto(
    Guid LockId,
    DateTime LockedAt,
    string? FolderPath,
    string FileName,
    string UserName,
    long UserId,
    bool IsLocked,
    Guid FileId,
    string? MachineName
);
