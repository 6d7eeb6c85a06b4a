using MediatR;

namespace BrameLor.Application.VFS.Commands.LockFile;

/// <summary>
/// Команда для блокировки файла (Optimistic Locking)
/// </summary>
public class LockFileCommand : IRequest<LockFileCommandResult>
{
    /// <summary>
    /// Виртуальный путь к файлу
    /// </summary>
    public string Path { get; init; } = string.Empty;

    /// <summary>
    /// Имя машины, запросившей блокировку
    /// </summary>
    public string? MachineName { get; init; }

    /// <summary>
    /// Комментарий к блокировке
    /// </summary>
    public string? Comment { get; init; }

    /// <summary>
    /// Время действия блокировки в секундах
    /// </summary>
    public int TimeoutSeconds { get; init; }

    /// <summary>
    /// Принудительное получение блокировки (отключает предыдущую блокировку)
    /// Требует особых прав на файл
    /// </summary>
    public bool ForceAcquire { get; init; } = false;
}
