/*
 * Changes a user's full name and, when a non-blank email is supplied, the email, after permission
 * checks that run before anything is modified. The handler first rejects a blank name and a caller
 * with no user ID, then protects the account with ID 1, accounts holding the "Админ" role and
 * accounts holding the "Директор" role, in that order. Changes go onto the tracked user entity and
 * are saved only if the name or email really differs. The audit entry and the information log are
 * written after the save, so a failing save leaves neither.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Admin.Commands;

/// <summary>
/// Input for the handler below; a null or whitespace Email leaves the stored email alone, while
/// FullName is required and compared after trimming.
/// </summary>
public record UpdateUserDisplayNameCommand : IRequest
{
    public long UserId { get; init; }
    public required string FullName { get; init; }
    public string? Email { get; init; }
}

public class UpdateUserDisplayNameCommandHandler : IRequestHandler<UpdateUserDisplayNameCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly IAuditLogService _auditLogService;
    private readonly ILogger<UpdateUserDisplayNameCommandHandler> _logger;

    public UpdateUserDisplayNameCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        IAuditLogService auditLogService,
        ILogger<UpdateUserDisplayNameCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _auditLogService = auditLogService;
        _logger = logger;
    }

    public async Task Handle(UpdateUserDisplayNameCommand request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.FullName))
        {
            throw new InvalidOperationException("Отображаемое имя не может быть пустым.");
        }

        var currentUserId = _currentUserService.UserId;
        if (currentUserId == null)
        {
            throw new ForbiddenAccessException("Доступ запрещен.");
        }

        // Защита пользователя с ID = 1 от изменений (кроме самого себя)
        if (request.UserId == 1 && currentUserId.Value != 1)
        {
            throw new ForbiddenAccessException("Изменять данные Главного Администратора (ID: 1) может только он сам.");
        }

        var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == request.UserId, cancellationToken);
        if (user == null)
        {
            throw new NotFoundException("User", request.UserId);
        }

        // Загружаем роли пользователя из БД
        var userRolesList = await (from ur in _context.UserRoles
                                   join r in _context.Roles on ur.RoleId equals r.Id
                                   where ur.UserId == user.Id
                                   select r.Name).ToListAsync(cancellationToken);

        // Role names are matched ignoring case, so a stored "админ" counts the same as "Админ".
        var isAdmin = userRolesList.Any(r => r.Equals("Админ", StringComparison.OrdinalIgnoreCase));
        var isDirector = userRolesList.Any(r => r.Equals("Директор", StringComparison.OrdinalIgnoreCase));

        // Защита пользователя с ролью "Админ" — редактировать может только ID = 1
        if (isAdmin && currentUserId.Value != 1)
        {
            throw new ForbiddenAccessException("Изменять данные пользователя с ролью 'Админ' может только Главный Администратор (ID: 1).");
        }

        // Защита от изменения "Директора" не-админами
        var currentRoles = _currentUserService.UserRoles ?? Array.Empty<string>();
        // The caller counts as an admin if their ID is 1 even without the role in their claims; a
        // null role list is treated as empty, so such a caller is simply not an admin.
        var isEditorAdmin = currentUserId.Value == 1 || currentRoles.Any(r => r.Equals("Админ", StringComparison.OrdinalIgnoreCase));

        if (isDirector && !isEditorAdmin)
        {
            throw new ForbiddenAccessException("Изменять данные пользователя с ролью 'Директор' может только Админ.");
        }

        var oldName = user.FullName;
        var newName = request.FullName.Trim();
        var payloadEmailProvided = !string.IsNullOrWhiteSpace(request.Email);
        var newEmail = payloadEmailProvided ? request.Email!.Trim() : null;
        var oldEmail = user.Email;

        // Ordinal comparison of the trimmed value: " Ivan " against a stored "Ivan" is no change,
        // but "ivan" to "Ivan" is one.
        var fullNameChanged = !string.Equals(oldName, newName, StringComparison.Ordinal);
        var emailChanged = false;

        if (fullNameChanged)
        {
            user.FullName = newName;
        }

        // FullName is already set on the tracked entity at this point; if any email check below
        // throws, SaveChangesAsync is never reached in this handler.
        if (payloadEmailProvided)
        {
            // A user counts as coming from Active Directory if UserSource is "ad" in any case or
            // an AdGuid is present, and such a user's email is never changed here.
            var isAdUser = string.Equals(user.UserSource, "ad", StringComparison.OrdinalIgnoreCase) || user.AdGuid != null;
            if (isAdUser)
            {
                throw new InvalidOperationException("Нельзя изменить email пользователя Active Directory. Email управляется в домене.");
            }

            // Only a shape check: "a@b" passes, while "@b" and "a@" are rejected.
            if (newEmail == null || !newEmail.Contains('@') || newEmail.StartsWith('@') || newEmail.EndsWith('@'))
            {
                throw new InvalidOperationException("Некорректный email. Пример: user@company.local");
            }

            var emailExists = await _context.Users
                .AnyAsync(u => u.Id != user.Id && u.Email.ToLower() == newEmail.ToLower(), cancellationToken);
            if (emailExists)
            {
                throw new InvalidOperationException("Пользователь с таким email уже существует.");
            }

            // A difference in case only, such as "A@x" against a stored "a@x", is not written and
            // does not count as a change.
            if (!string.Equals(oldEmail, newEmail, StringComparison.OrdinalIgnoreCase))
            {
                user.Email = newEmail;
                emailChanged = true;
            }
        }

        // With nothing changed the handler returns without saving, auditing or logging.
        if (!fullNameChanged && !emailChanged)
        {
            return;
        }

        await _context.SaveChangesAsync(cancellationToken);

        var adminId = _currentUserService.UserId ?? 0;

        var changes = new List<string>(2);
        if (fullNameChanged)
        {
            // Example details text: "User updated: FullName: 'Old' -> 'New'; Email: 'a@x' ->
            // 'b@x'".
            changes.Add($"FullName: '{oldName}' -> '{newName}'");
        }

        if (emailChanged)
        {
            changes.Add($"Email: '{oldEmail}' -> '{newEmail}'");
        }

        // Runs only after the save has succeeded; the IP address argument is passed as null.
        await _auditLogService.LogAsync(
            adminId,
            "UpdateUserDisplayName",
            "User",
            user.Id.ToString(),
            $"User updated: {string.Join("; ", changes)}",
            null,
            cancellationToken);

        _logger.LogInformation(
            "👤 Пользователь {UserId} обновлён: {Changes} (админ {AdminId})",
            user.Id,
            string.Join("; ", changes),
            adminId);
    }
}
