/*
 * Creates a user group after checking that no group already has the same name, then saves it in a
 * single call. The handler assigns the new Guid itself, so the id is known before the save. Unlike
 * the role and user handlers, it writes no audit entry, only log lines, and it returns the new
 * group id.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Domain.Entities;

namespace BrameLor.Application.Admin.Commands;

public record CreateUserGroupCommand : IRequest<Guid>
{
    public required string Name { get; init; }
    public string? Description { get; init; }
}

public class CreateUserGroupCommandHandler : IRequestHandler<CreateUserGroupCommand, Guid>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CreateUserGroupCommandHandler> _logger;

    public CreateUserGroupCommandHandler(
        IApplicationDbContext context,
        ILogger<CreateUserGroupCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Guid> Handle(CreateUserGroupCommand request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("📋 Начинаем создание группы пользователей: {Name}", request.Name);

        // Проверка на уникальность имени группы
        var existingGroup = await _context.UserGroups
            .AsNoTracking()
            .FirstOrDefaultAsync(g => g.Name == request.Name, cancellationToken);

        // The lookup uses AsNoTracking because the row is only tested for existence. The name is
        // compared exactly as given.
        if (existingGroup != null)
        {
            _logger.LogWarning(
                "⚠️ Группа с названием {Name} уже существует",
                request.Name);

            throw new InvalidOperationException($"Группа с названием '{request.Name}' уже существует");
        }

        // Создание новой группы
        var group = new UserGroup
        {
            Id = Guid.NewGuid(),
            Name = request.Name,
            Description = request.Description,
            CreatedAt = DateTime.UtcNow
        };

        // Because the Guid was generated above, group.Id does not depend on anything the store
        // returns.
        _context.UserGroups.Add(group);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "✅ Группа пользователей успешно создана: {GroupId} - {Name}",
            group.Id, group.Name);

        return group.Id;
    }
}
