/*
 * Immutable record reporting a restore job's phase, progress percent, time estimate and status;
 * message and timestamps may be null.
 */
namespace BrameLor.Application.Admin.Common;

public record DatabaseRestoreJobDto(
    string JobId,
    string Phase,
    int ProgressPercent,
    int EstimatedTotalSec,
    string Status,
    string? Message,
    DateTime? StartedUtc,
    DateTime? UpdatedUtc);
