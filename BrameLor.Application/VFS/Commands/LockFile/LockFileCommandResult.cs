namespace BrameLor.Application.VFS.Commands.LockFile;

/// <summary>
/// Результат выполнения команды блокировки файла
/// </summary>
public class LockFileCommandResult
{
    /// <summary>
    /// Успешность операции
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// ID заблокированного файла
    /// </summary>
    public Guid FileId { get; init; }

    /// <summary>
    /// ID созданной блокировки
    /// </summary>
    public Guid LockId { get; init; }

    /// <summary>
    /// Время установки блокировки
    /// </summary>
    public DateTime LockedAt { get; init; }

    /// <summary>
    /// Время истечения блокировки (null для бессрочной)
    /// </summary>
    public DateTime? ExpiresAt { get; init; }

    /// <summary>
    /// Токен для heartbeat запросов
    /// </summary>
    public string? HeartbeatToken { get; init; }

    /// <summary>
    /// Сообщение о результате операции
    /// </summary>
    public string? Message { get; init; }

    /// <summary>
    /// Была ли выполнена принудительная блокировка
    /// </summary>
    public bool WasForced { get; init; } = false;

    /// <summary>
    /// Информация о предыдущей блокировке (если была принудительная)
    /// </summary>
    public PreviousLockInfo? PreviousLock { get; init; }
}

/// <summary>
/// Информация о предыдущей блокировке
/// </summary>
public class PreviousLockInfo
{
    /// <summary>
    /// ID пользователя, который владел блокировкой
    /// </summary>
    public long UserId { get; init; }

    /// <summary>
    /// Имя пользователя
    /// </summary>
    public string UserName { get; init; } = string.Empty;

    /// <summary>
    /// Время установки предыдущей блокировки
    /// </summary>
    public DateTime LockedAt { get; init; }

    /// <summary>
    /// Имя машины с предыдущей блокировкой
    /// </summary>
    public string? MachineName { get; init; }

    /// <summary>
    /// Комментарий к предыдущей блокировке
    /// </summary>
    public string? Comment { get; init; }

    /// <summary>
    /// Как долго длилась предыдущая блокировка
    /// </summary>
    public TimeSpan LockDuration { get; init; }
}
