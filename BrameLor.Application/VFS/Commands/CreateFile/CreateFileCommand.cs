using MediatR;

namespace BrameLor.Application.VFS.Commands.CreateFile;

/// <summary>
/// Команда для создания файла или папки
/// </summary>
public class CreateFileCommand : IRequest<CreateFileCommandResult>
{
    /// <summary>
    /// Виртуальный путь к создаваемому файлу или папке
    /// </summary>
    public required string VirtualPath { get; init; }

    public bool IsDirectory { get; init; }

    public FileAttributes Attributes { get; init; }

    /// <summary>
    /// Проект; when null it is found from the path
    /// </summary>
    public Guid? ProjectId { get; init; }
}
