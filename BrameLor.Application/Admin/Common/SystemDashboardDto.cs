namespace BrameLor.Application.Admin.Common;

/// <summary>
/// DTO дашборда административной системы.
/// </summary>
public record SystemDashboardDto(
    int TotalUsers,
    int ActiveUsers,
    int BlockedUsers,
    int PendingUsers,
    int TotalUserGroups,
    int TotalGroupMembers,
    int TotalProjects,
    int ActiveProjects,
    int ArchivedProjects,
    int TotalTasks,
    Dictionary<string, int> TasksByStatus,
    int TotalFiles,
    long TotalStorageSizeBytes,
    DateTime LastBackupDate,
    bool HangfireAvailable = false,
    IReadOnlyList<HangfireRecurringJobInfoDto>? HangfireRecurringJobs = null,
    long L3CacheUsedBytes = 0,
    long L3CacheLimitBytes = 0,
    double L3CacheFillPercent = 0,
    long L3CacheEntryCount = 0);
