namespace BrameLor.Application.VFS.Commands.UploadFilePatch;

using MediatR;

/// <summary>
/// Команда для загрузки дельта-патча файла
/// </summary>
public class UploadFilePatchCommand : IRequest<UploadFilePatchCommandResult>
{
    /// <summary>
    /// Путь к файлу в VFS
    /// </summary>
    public string Path { get; init; } = string.Empty;

    /// <summary>
    /// Версия, на основе которой создавался патч
    /// </summary>
    public int BaseVersion { get; init; }

    /// <summary>
    /// Данные бинарного дельта-патча
    /// </summary>
    public byte[] PatchData { get; init; } = Array.Empty<byte>();

    /// <summary>
    /// Хеш патча для проверки целостности
    /// </summary>
    public string PatchHash { get; init; }

    /// <summary>
    /// Ожидаемый хеш результата после применения патча
    /// </summary>
    public string ExpectedResultHash { get; init; }

    /// <summary>
    /// Описание изменений
    /// </summary>
    public string? ChangeDescription { get; init; }

    /// <summary>
    /// Является ли версия основной (мажорной)
    /// </summary>
    public bool IsMajorVersion { get; init; } = false;

    /// <summary>
    /// Метаданные клиента
    /// </summary>
    public Dictionary<string, object>? Metadata { get; init; }

    /// <summary>
    /// Принудительное применение патча (игнорировать некоторые проверки)
    /// </summary>
    public bool ForceApply { get; init; } = false;
}
