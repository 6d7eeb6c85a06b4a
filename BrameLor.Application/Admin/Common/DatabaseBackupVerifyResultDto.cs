/*
 * Immutable record pairing a backup file name with its verification status and details.
 */
namespace BrameLor.Application.Admin.Common;

public record DatabaseBackupVerifyResultDto(string FileName, string Status, string Details);
