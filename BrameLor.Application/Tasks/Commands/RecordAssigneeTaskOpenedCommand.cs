using BrameLor.Application.Tasks.Common;
using MediatR;

namespace BrameLor.Application.Tasks.Commands;

/// <summary>
/// Фиксирует факт открытия задачи ответственным.
/// </summary>
public record RecordAssigneeTaskOpenedCommand(Guid TaskId) : IRequest<TaskDto>;
