/*
 * Immutable record for one backup journal entry; Type is optional and defaults to null.
 */
namespace BrameLor.Application.Admin.Common;

public record DatabaseBackupJournalEntryDto(
    DateTime Utc,
    string Level,
    string Operation,
    string File,
    long SizeBytes,
    double DurationSec,
    string Source,
    string Message,
    string? Type = null);
