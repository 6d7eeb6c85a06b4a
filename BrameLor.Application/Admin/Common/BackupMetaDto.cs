/*
 * Immutable record holding the last backup's time, file, size, duration and type.
 */
namespace BrameLor.Application.Admin.Common;

public record BackupMetaDto(DateTime LastBackupUtc, string FileName, long SizeBytes, double DurationSeconds, string Type);
