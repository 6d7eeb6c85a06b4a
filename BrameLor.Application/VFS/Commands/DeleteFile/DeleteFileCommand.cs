using MediatR;

namespace BrameLor.Application.VFS.Commands.DeleteFile;

/// <summary>
/// Команда для удаления файла
/// </summary>
public class DeleteFileCommand : IRequest<DeleteFileCommandResult>
{
    /// <summary>
    /// Виртуальный путь к файлу
    /// </summary>
    public required string VirtualPath { get; init; }

    /// <summary>
    /// Рекурсивное удаление
    /// </summary>
    public bool Recursive { get; init; }

    /// <summary>
    /// Принудительное удаление (игнорировать блокировки)
    /// </summary>
    public bool ForceDelete { get; init; }

    /// <summary>
    /// Мягкое удаление. Не удаляет файлы и версии из БД. Перемещает файлы в storage в папку Recycle и удаляет версии на CacheL2
    /// </summary>
    public bool SoftDelete { get; init; } = false;

    /// <summary>
    /// Причина удаления
    /// </summary>
    public string? DeleteReason { get; init; }

    /// <summary>
    /// Удалить все версии файла
    /// </summary>
    public bool DeleteAllVersions { get; init; } = true;

    /// <summary>
    /// Удалить из хранилища (NAS)
    /// </summary>
    public bool DeleteFromStorage { get; init; } = true;
}
