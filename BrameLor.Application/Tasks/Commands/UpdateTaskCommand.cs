/*
 * Carries a task's edited fields as a MediatR request whose handler returns no value.
 */
namespace BrameLor.Application.Tasks.Commands;

using MediatR;

/// <summary>
/// The two optional lists default to null when callers omit them.
/// </summary>
public sealed record UpdateTaskCommand(
    Guid Id,
    string Title,
    string Description,
    long? AssigneeId,
    long StatusId,
    long PriorityId,
    DateTime? DeadlineAt,
    IReadOnlyList<long>? AssigneeIds = null,
    IReadOnlyList<long>? AuditorIds = null) : IRequest<Unit>;
