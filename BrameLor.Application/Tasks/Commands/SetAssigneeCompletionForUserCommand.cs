using BrameLor.Application.Tasks.Common;
using MediatR;

namespace BrameLor.Application.Tasks.Commands;

/// <summary>
/// Создатель/менеджер проекта/Админ/Директор системы может выставить отметку
/// «Выполнено» у конкретного исполнителя задачи.
/// </summary>
public record SetAssigneeCompletionForUserCommand(
    Guid TaskId,
    long AssigneeUserId,
    bool IsCompleted) : IRequest<TaskDto>;
