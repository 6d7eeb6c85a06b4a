using MediatR;

namespace BrameLor.Application.VFS.Commands.GetFileUploadUrl;

/// <summary>
/// Команда получения временной ссылки для загрузки файла
/// </summary>
public class GetFileUploadUrlCommand : IRequest<GetFileUploadUrlCommandResult>
{
    /// <summary>
    /// Путь к файлу
    /// </summary>
    public string Path { get; init; } = string.Empty;

    /// <summary>
    /// ID проекта
    /// </summary>
    public Guid ProjectId { get; init; }

    /// <summary>
    /// Время жизни ссылки для загрузки
    /// </summary>
    public TimeSpan ExpirationTime { get; init; } = TimeSpan.FromHours(1);

    /// <summary>
    /// Ожидаемый размер файла (если известен)
    /// </summary>
    public long? ExpectedSizeBytes { get; init; }

    /// <summary>
    /// MIME тип файла
    /// </summary>
    public string? MimeType { get; init; }

    /// <summary>
    /// Описание файла
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// Принудительное создание ссылки для перезаписи существующего файла
    /// </summary>
    public bool OverwriteExisting { get; init; } = false;

    /// <summary>
    /// Принудительное использование только прокси-ссылки
    /// </summary>
    public bool ForceProxy { get; init; } = false;
}
