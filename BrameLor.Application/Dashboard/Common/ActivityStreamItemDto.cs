/*
 * Immutable record for one activity-stream entry: who acted, when, and which project or task it
 * concerns.
 */
using System;

namespace BrameLor.Application.Dashboard.Common
{
    public record ActivityStreamItemDto(
        Guid Id,
        string ActionType,
        string? Description,
        string UserName,
        DateTime CreatedAt,
        string ProjectName,
        string? TaskTitle,
        Guid? ProjectId,
        Guid? TaskId,
        bool IsProjectLevel = false);
}
