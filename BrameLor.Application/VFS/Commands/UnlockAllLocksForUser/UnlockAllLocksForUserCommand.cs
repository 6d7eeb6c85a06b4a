using MediatR;

namespace BrameLor.Application.VFS.Commands.UnlockAllLocksForUser;

/// <summary>
/// Команда снять все блокировки пользователя.
/// Вызывается при завершении приложения BrameLor для cleanup.
/// Если указан MachineName — только блокировки на указанной машине (сценарий: остались от предыдущего запуска).
/// </summary>
public sealed class UnlockAllLocksForUserCommand : IRequest<UnlockAllLocksForUserResult>
{
    /// <summary>
    /// Only this user's active locks are looked up; no other check on the id is made.
    /// </summary>
    public long UserId { get; init; }
    /// <summary>
    /// Если задано, снимать только блокировки с этим MachineName. Если null — снимать все блокировки пользователя.
    /// </summary>
    public string? MachineName { get; init; }
}

/// <summary>
/// Результат команды снятия всех блокировок пользователя
/// </summary>
public sealed class UnlockAllLocksForUserResult
{
    /// <summary>
    /// True whenever nothing failed, including when nothing was released; compare ReleasedCount to
    /// tell the cases apart.
    /// </summary>
    public bool Success { get; init; }
    public int ReleasedCount { get; init; }
    public int FailedCount { get; init; }
    public string Message { get; init; } = string.Empty;
}
