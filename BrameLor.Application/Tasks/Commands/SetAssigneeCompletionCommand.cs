using BrameLor.Application.Tasks.Common;
using MediatR;

namespace BrameLor.Application.Tasks.Commands;

/// <summary>
/// Исполнитель сам помечает или снимает «выполнено» по своей задаче и
/// синхронизует сводный статус задачи.
/// </summary>
public record SetAssigneeCompletionCommand(
    Guid TaskId,
    bool IsCompleted) : IRequest<TaskDto>;
