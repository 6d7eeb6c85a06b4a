/*
 * Immutable record carrying a task's identifiers, text, status, priority, deadline, assignee and
 * auditor user IDs and per-viewer permission flags; the flags and progress list default to false
 * and null when omitted.
 */
using System;
using System.Collections.Generic;
using BrameLor.Application.Common.Interfaces;

namespace BrameLor.Application.Tasks.Common;

public record TaskDto(
    Guid Id,
    Guid ProjectId,
    string ReadableId,
    string Title,
    string? Description,
    long StatusId,
    long PriorityId,
    long? AssigneeId, // Legacy/Primary assignee ID (UserId)
    IReadOnlyList<long> AssigneeIds, // все назначенные UserId
    DateTime? DeadlineAt,
    IReadOnlyList<long> AuditorIds, // UserIds
    long CreatedById,
    string? CreatedByName,
    bool CanRemoveAssignees = false,
    IReadOnlyList<TaskAssigneeProgressDto>? AssigneeProgress = null,
    bool CanChangeTaskStatus = false,
    bool CanDelete = false);
