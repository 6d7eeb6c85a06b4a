using MediatR;

namespace BrameLor.Application.Tasks.Commands;

/// <summary>
/// Every non-null field replaces the stored value; a null AssigneeIds or AuditorIds leaves that
/// list untouched, while an empty list clears it.
/// </summary>
public record UpdateTaskCommand : IRequest
{
    public long Id { get; init; }
    public string Title { get; init; } = null!;
    public string? Description { get; init; }
    /// <summary>Одиночный ответственный. При передаче <see cref="AssigneeIds"/> не используется.</summary>
    public long? AssigneeId { get; init; }
    /// <summary>Если задано: полная подмена списка исполнителей (принципал и строки TaskAssignee).</summary>
    public System.Collections.Generic.IReadOnlyList<long>? AssigneeIds { get; init; }
    public System.Collections.Generic.IReadOnlyList<long>? AuditorIds { get; init; }
    public long StatusId { get; init; }
    public long PriorityId { get; init; }
    public DateTime? DeadlineAt { get; init; }
}
