using MediatR;

namespace BrameLor.Application.VFS.Commands.UnlockFile;

/// <summary>
/// Команда разблокировки файла
/// </summary>
public class UnlockFileCommand : IRequest<UnlockFileCommandResult>
{
    /// <summary>
    /// Виртуальный путь к файлу
    /// </summary>
    public string Path { get; init; } = string.Empty;

    /// <summary>
    /// Принудительное разблокирование (требуются права администратора)
    /// </summary>
    public bool ForceUnlock { get; init; }

    /// <summary>
    /// Комментарий к операции разблокировки
    /// </summary>
    public string? Comment { get; init; }

    /// <summary>
    /// Токен heartbeat блокировки для потоковой коммуникации
    /// </summary>
    public string? HeartbeatToken { get; init; }

    /// <summary>
    /// Создавать ли новую версию при разблокировке
    /// </summary>
    public bool CreateNewVersion { get; init; }

    /// <summary>
    /// Новое содержимое файла
    /// </summary>
    public byte[]? NewFileContent { get; init; }

    /// <summary>
    /// Описание изменений новой версии
    /// </summary>
    public string? VersionChangeDescription { get; init; }

    /// <summary>
    /// Является ли новая версия мажорной
    /// </summary>
    public bool IsMajorVersion { get; init; }
}

/// <summary>
/// Результат выполнения команды разблокировки файла
/// </summary>
public class UnlockFileCommandResult
{
    /// <summary>
    /// Успешность операции
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Идентификатор файла
    /// </summary>
    public Guid FileId { get; init; }

    /// <summary>
    /// Время разблокирования
    /// </summary>
    public DateTime UnlockedAt { get; init; }

    /// <summary>
    /// Было ли принудительное разблокирование
    /// </summary>
    public bool WasForced { get; init; }

    /// <summary>
    /// Продолжительность блокировки
    /// </summary>
    public TimeSpan LockDuration { get; init; }

    /// <summary>
    /// Информация о созданной версии
    /// </summary>
    public CreatedVersionInfo? CreatedVersion { get; init; }

    /// <summary>
    /// Сообщение о результате операции
    /// </summary>
    public string? Message { get; init; }

    /// <summary>
    /// Информация снятой блокировке
    /// </summary>
    public UnlockedLockInfo? LockInfo { get; init; }
}

/// <summary>
/// Информация о созданной версии
/// </summary>
public class CreatedVersionInfo
{
    /// <summary>
    /// Идентификатор версии
    /// </summary>
    public Guid VersionId { get; init; }

    /// <summary>
    /// Номер версии
    /// </summary>
    public int VersionNumber { get; init; }

    /// <summary>
    /// Размер версии
    /// </summary>
    public long FileSize { get; init; }

    /// <summary>
    /// Хеш содержимого
    /// </summary>
    public string? FileHash { get; init; }

    /// <summary>
    /// Дата создания
    /// </summary>
    public DateTime CreatedAt { get; init; }

    /// <summary>
    /// Является ли версия мажорной
    /// </summary>
    public bool IsMajorVersion { get; init; }

    /// <summary>
    /// Описание изменений
    /// </summary>
    public string? ChangeDescription { get; init; }
}

/// <summary>
/// Информация о снятой блокировке
/// </summary>
public class UnlockedLockInfo
{
    /// <summary>
    /// Идентификатор блокировки
    /// </summary>
    public Guid LockId { get; init; }

    /// <summary>
    /// Пользователь, владевший блокировкой
    /// </summary>
    public long UserId { get; init; }

    /// <summary>
    /// Имя пользователя, владевшего блокировкой
    /// </summary>
    public string UserName { get; init; } = string.Empty;

    /// <summary>
    /// Время создания блокировки
    /// </summary>
    public DateTime LockedAt { get; init; }

    /// <summary>
    /// Имя машины, создавшей блокировку
    /// </summary>
    public string? MachineName { get; init; }

    /// <summary>
    /// Комментарий к блокировке
    /// </summary>
    public string? Comment { get; init; }

    /// <summary>
    /// Время последнего heartbeat
    /// </summary>
    public DateTime? LastHeartbeat { get; init; }

    /// <summary>
    /// Количество heartbeat для блокировки
    /// </summary>
    public int HeartbeatCount { get; init; }
}
