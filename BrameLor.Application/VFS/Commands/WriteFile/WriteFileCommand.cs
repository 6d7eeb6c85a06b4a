using MediatR;

namespace BrameLor.Application.VFS.Commands.WriteFile;

/// <summary>
/// Команда записи данных в файл с позиции Offset
/// </summary>
public class WriteFileCommand : IRequest<WriteFileCommandResult>
{
    public required string VirtualPath { get; init; }

    public byte[] Data { get; init; } = Array.Empty<byte>();

    public long Offset { get; init; }

    /// <summary>
    /// Хеш, который файл должен иметь после записи
    /// </summary>
    public string? ExpectedHash { get; init; }

    public bool ForceWrite { get; init; }

    public string? ChangeDescription { get; init; }

    public bool IsMajorVersion { get; init; }
}
