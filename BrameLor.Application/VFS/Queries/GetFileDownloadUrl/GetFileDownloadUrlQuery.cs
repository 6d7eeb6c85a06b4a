using MediatR;

namespace BrameLor.Application.VFS.Queries.GetFileDownloadUrl;

/// <summary>
/// Запрос на получение ссылки для скачивания файла
/// </summary>
public class GetFileDownloadUrlQuery : IRequest<GetFileDownloadUrlQueryResult>
{
    /// <summary>
    /// Путь к файлу в виртуальной файловой системе (например, "projects/blueprint.dwg")
    /// </summary>
    public string Path { get; init; } = string.Empty;

    /// <summary>
    /// Номер версии файла (если не указан - используется последняя версия)
    /// </summary>
    public int? Version { get; init; }

    /// <summary>
    /// Время жизни ссылки (по умолчанию 1 час)
    /// </summary>
    public TimeSpan ExpirationTime { get; init; } = TimeSpan.FromHours(1);

    /// <summary>
    /// Принудительно использовать прокси вместо прямого доступа к NAS
    /// </summary>
    public bool ForceProxy { get; init; } = false;
}

/// <summary>
/// Результат запроса ссылки для скачивания файла
/// </summary>
public class GetFileDownloadUrlQueryResult
{
    /// <summary>
    /// URL для скачивания файла (прямая ссылка на NAS или прокси-ссылка)
    /// </summary>
    public string DownloadUrl { get; init; } = string.Empty;

    /// <summary>
    /// Время истечения действия ссылки
    /// </summary>
    public DateTime ExpiresAt { get; init; }

    /// <summary>
    /// Является ли ссылка прямой (к NAS) или прокси (через сервер)
    /// </summary>
    public bool IsDirectNASAccess { get; init; }

    /// <summary>
    /// Размер файла в байтах
    /// </summary>
    public long? FileSizeBytes { get; init; }

    /// <summary>
    /// Хеш файла для проверки целостности
    /// </summary>
    public string? FileHash { get; init; }

    /// <summary>
    /// Сообщение о результате операции
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Дополнительные заголовки для скачивания (если требуются)
    /// </summary>
    public Dictionary<string, string>? AdditionalHeaders { get; init; }

    /// <summary>
    /// Информация о версии файла
    /// </summary>
    public FileVersionInfo? FileVersion { get; init; }

    /// <summary>
    /// Тип хранилища файла
    /// </summary>
    public string StorageType { get; init; } = string.Empty;
}

/// <summary>
/// Информация о версии файла
/// </summary>
public class FileVersionInfo
{
    /// <summary>
    /// Номер версии
    /// </summary>
    public int VersionNumber { get; init; }

    /// <summary>
    /// Дата создания версии
    /// </summary>
    public DateTime CreatedAt { get; init; }

    /// <summary>
    /// Автор версии
    /// </summary>
    public string CreatedBy { get; init; } = string.Empty;

    /// <summary>
    /// Описание изменений
    /// </summary>
    public string? ChangeDescription { get; init; }
}
