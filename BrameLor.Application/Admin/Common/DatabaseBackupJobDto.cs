/*
 * Positional record holding one snapshot of a database backup job's phase, progress, status and
 * timestamps.
 */
using System;

namespace BrameLor.Application.Admin.Common;

public record DatabaseBackupJobDto(
    string JobId,
    string Phase,
    int ProgressPercent,          // 0..100
    int EstimatedTotalSec,
    string Status,
    string? Message,              // אופציונלי
    DateTime? StartedUtc,
    DateTime? UpdatedUtc
);
