/*
 * Immutable record for one backup file, with its type and verification state.
 */
namespace BrameLor.Application.Admin.Common;

public record DatabaseBackupDto(
    string FileName,
    long SizeBytes,
    DateTime CreatedUtc,
    string BackupType,
    string VerifyStatus,
    DateTime? LastVerifiedUtc);
