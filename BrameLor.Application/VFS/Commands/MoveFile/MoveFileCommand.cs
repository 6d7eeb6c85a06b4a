using FluentValidation;
using MediatR;

namespace BrameLor.Application.VFS.Commands.MoveFile;

/// <summary>
/// Команда перемещения файла или папки
/// Реализует логику перемещения с поддержкой физического хранилища
/// </summary>
public class MoveFileCommand : IRequest<MoveFileCommandResult>
{
    /// <summary>
    /// Исходный путь к файлу или папке
    /// </summary>
    public required string SourcePath { get; init; }

    /// <summary>
    /// Целевой путь для перемещения
    /// </summary>
    public required string DestinationPath { get; init; }

    /// <summary>
    /// Заменять ли существующий файл/папку
    /// </summary>
    public bool ReplaceExisting { get; init; } = false;

    /// <summary>
    /// Обновлять ли LastModified при перемещении
    /// </summary>
    public bool UpdateLastModified { get; init; } = true;

    /// <summary>
    /// Причина перемещения (для аудита)
    /// </summary>
    public string? MoveReason { get; init; }

    /// <summary>
    /// Выполнять ли перемещение принудительно, игнорируя блокировки
    /// </summary>
    public bool ForceMove { get; init; } = false;
}
