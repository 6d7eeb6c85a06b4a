/*
 * Carries the input for creating a task in a project. The request is answered with a TaskDto.
 */
using BrameLor.Application.Tasks.Common;
using MediatR;

namespace BrameLor.Application.Tasks.Commands;

/// <summary>
/// AssigneeId and both id lists are optional and default to null when omitted.
/// </summary>
public record CreateTaskCommand(
    Guid ProjectId,
    string Title,
    string Description,
    long StatusId,
    long PriorityId,
    DateTime? DeadlineAt,
    long? AssigneeId = null,
    IReadOnlyList<long>? AssigneeIds = null,
    IReadOnlyList<long>? AuditorIds = null) : IRequest<TaskDto>;
