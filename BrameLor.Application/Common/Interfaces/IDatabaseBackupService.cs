using BrameLor.Application.Admin.Common;

namespace BrameLor.Application.Common.Interfaces;

/// <summary>
/// Backup, verify and restore run as jobs. A start call returns a job DTO, and the caller then
/// polls the matching status method with its string job id.
/// </summary>
public interface IDatabaseBackupService
{
    Task<IReadOnlyList<DatabaseBackupDto>> ListBackupsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Nullable result, so callers must handle the case where there is no last-backup metadata.
    /// </summary>
    Task<BackupMetaDto?> GetLastBackupMetaAsync(CancellationToken cancellationToken = default);

    /// <summary>Последние записи backup-postgres-bt.log (для отображения в администрировании).</summary>
    Task<IReadOnlyList<DatabaseBackupJournalEntryDto>> GetJournalAsync(int tail = 100, CancellationToken cancellationToken = default);

    /// <summary>Создать задачу бэкапа (pg_dump не запускается внутри API). Опрашивать <see cref="GetBackupJobStatusAsync"/>.</summary>
    Task<DatabaseBackupJobDto> StartBackupAsync(CancellationToken cancellationToken = default);

    Task<DatabaseBackupJobDto> GetBackupJobStatusAsync(string jobId, CancellationToken cancellationToken = default);

    /// <summary>Проверка последнего архива custom-format через pg_restore --list (в отдельном процессе).</summary>
    Task<DatabaseBackupJobDto> StartVerifyAsync(CancellationToken cancellationToken = default);

    Task<DatabaseBackupJobDto> GetVerifyJobStatusAsync(string jobId, CancellationToken cancellationToken = default);

    /// <summary>
    /// A restore is selected by backup file name, while its progress is read by the returned job
    /// id.
    /// </summary>
    Task<DatabaseRestoreJobDto> StartRestoreAsync(string fileName, CancellationToken cancellationToken = default);

    Task<DatabaseRestoreJobDto> GetRestoreJobStatusAsync(string jobId, CancellationToken cancellationToken = default);
}
