using MediatR;

namespace BrameLor.Application.Projects.Commands.UnarchiveProject;

/// <summary>
/// Команда разархивации проекта (восстановление из архива).
/// </summary>
public record UnarchiveProjectCommand : IRequest
{
    /// <summary>Идентификатор проекта.</summary>
    public Guid ProjectId { get; init; }
}
