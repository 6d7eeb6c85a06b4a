/*
 * Renames a user group and replaces its description, refusing a name already held by another
 * group. The group is loaded as a tracked entity, and the duplicate-name check runs only when the
 * requested name differs from the current one. Then name, description and timestamp are
 * overwritten and saved in one call; a missing group raises NotFoundException after a warning log.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Admin.Commands;

public record UpdateUserGroupCommand : IRequest
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public string? Description { get; init; }
}

public class UpdateUserGroupCommandHandler : IRequestHandler<UpdateUserGroupCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<UpdateUserGroupCommandHandler> _logger;

    public UpdateUserGroupCommandHandler(
        IApplicationDbContext context,
        ILogger<UpdateUserGroupCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task Handle(UpdateUserGroupCommand request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("✏️ Начинаем обновление группы пользователей: {GroupId}", request.Id);

        var group = await _context.UserGroups
            .FirstOrDefaultAsync(g => g.Id == request.Id, cancellationToken);

        if (group == null)
        {
            _logger.LogWarning("⚠️ Группа с ID {GroupId} не найдена", request.Id);
            throw new NotFoundException("UserGroup", request.Id);
        }

        // Проверяем, нет ли группы с таким же именем (если имя изменилось)
        if (group.Name != request.Name)
        {
            // Read without tracking, since only existence matters; the ID filter keeps the group
            // from matching itself.
            var existingGroup = await _context.UserGroups
                .AsNoTracking()
                .FirstOrDefaultAsync(g => g.Name == request.Name && g.Id != request.Id, cancellationToken);
            
            if (existingGroup != null)
            {
                _logger.LogWarning("⚠️ Группа с названием {Name} уже существует", request.Name);
                throw new InvalidOperationException($"Группа с названием '{request.Name}' уже существует");
            }
        }

        group.Name = request.Name;
        // Overwritten unconditionally, so a null Description clears the stored one.
        group.Description = request.Description;
        // The timestamp is refreshed even when name and description are unchanged.
        group.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("✅ Группа пользователей успешно обновлена: {GroupId} - {Name}", group.Id, group.Name);
    }
}
