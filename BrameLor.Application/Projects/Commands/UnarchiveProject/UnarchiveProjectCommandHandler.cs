using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Projects.Commands.UnarchiveProject;

/// <summary>
/// Обработчик команды разархивации проекта.
/// </summary>
public class UnarchiveProjectCommandHandler : IRequestHandler<UnarchiveProjectCommand>
{
    private readonly IApplicationDbContext _context;

    /// <summary>
    /// Создаёт новый экземпляр UnarchiveProjectCommandHandler.
    /// </summary>
    /// <param name="context">Контекст базы данных.</param>
    public UnarchiveProjectCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Обработка команды разархивации проекта.
    /// </summary>
    /// <param name="request">Команда разархивации.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    public async Task Handle(UnarchiveProjectCommand request, CancellationToken cancellationToken)
    {
        // Handler has no permission or role checks of its own.
        var project = await _context.Projects
            .FirstOrDefaultAsync(p => p.Id == request.ProjectId, cancellationToken);

        if (project == null)
        {
            throw new NotFoundException(nameof(Project), request.ProjectId);
        }

        // Unarchiving a project that is not archived is an error rather than a silent no-op, so
        // callers can tell nothing changed.
        if (!project.IsArchived)
        {
            throw new System.InvalidOperationException("Проект не архивирован.");
        }

        project.IsArchived = false;

        await _context.SaveChangesAsync(cancellationToken);
    }
}
