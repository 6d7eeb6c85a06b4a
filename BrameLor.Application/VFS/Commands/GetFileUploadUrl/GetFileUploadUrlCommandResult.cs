namespace BrameLor.Application.VFS.Commands.GetFileUploadUrl;

/// <summary>
/// Результат команды получения URL для загрузки файла
/// </summary>
public class GetFileUploadUrlCommandResult
{
    /// <summary>
    /// Успешность операции
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Временная ссылка для загрузки
    /// </summary>
    public string UploadUrl { get; init; } = string.Empty;

    /// <summary>
    /// Токен для загрузки
    /// </summary>
    public string UploadToken { get; init; } = string.Empty;

    /// <summary>
    /// Дата истечения ссылки
    /// </summary>
    public DateTime ExpiresAt { get; init; }

    /// <summary>
    /// Прямой доступ к NAS (true) или через прокси-сервер (false)
    /// </summary>
    public bool IsDirectNASAccess { get; init; }

    /// <summary>
    /// Максимальный размер файла в байтах
    /// </summary>
    public long MaxFileSizeBytes { get; init; }

    /// <summary>
    /// Дополнительные заголовки для загрузки (для полностью прокси-ссылок)
    /// </summary>
    public Dictionary<string, string>? AdditionalHeaders { get; init; }

    /// <summary>
    /// Информация о существующем файле (если файл уже существует)
    /// </summary>
    public FileInfo? ExistingFile { get; init; }

    /// <summary>
    /// Сообщение о результате операции
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Тип хранилища
    /// </summary>
    public string StorageType { get; init; } = string.Empty;
}

/// <summary>
/// Информация о файле
/// </summary>
public class FileInfo
{
    /// <summary>
    /// ID файла
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Имя файла
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Размер файла в байтах
    /// </summary>
    public long SizeBytes { get; init; }

    /// <summary>
    /// Дата создания
    /// </summary>
    public DateTime CreatedAt { get; init; }

    /// <summary>
    /// Дата последнего изменения
    /// </summary>
    public DateTime LastModifiedAt { get; init; }

    /// <summary>
    /// Номер текущей версии
    /// </summary>
    public int CurrentVersion { get; init; }
}
