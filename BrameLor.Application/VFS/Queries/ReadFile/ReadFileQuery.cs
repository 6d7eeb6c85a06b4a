using MediatR;

namespace BrameLor.Application.VFS.Queries.ReadFile;

/// <summary>
/// Запрос на чтение бинарного содержимого файла
/// </summary>
public class ReadFileQuery : IRequest<ReadFileQueryResult>
{
	/// <summary>
	/// Виртуальный путь файла
	/// </summary>
	public required string VirtualPath { get; init; }

	/// <summary>
	/// Версия для чтения (null = последняя)
	/// </summary>
	public int? Version { get; init; }

	/// <summary>
	/// Смещение начала чтения (по умолчанию 0)
	/// </summary>
	public long Offset { get; init; } = 0;

	/// <summary>
	/// Длина чтения (null = читать до конца файла)
	/// </summary>
	public long? Length { get; init; }

	/// <summary>
	/// Включить метаданные в результат
	/// </summary>
	public bool IncludeMetadata { get; init; } = true;

	/// <summary>
	/// Валидировать хеш данных
	/// </summary>
	public bool ValidateHash { get; init; } = false;
}

/// <summary>
/// Результат запроса чтения файла
/// </summary>
public class ReadFileQueryResult
{
	/// <summary>
	/// Данные файла (или его фрагмент)
	/// </summary>
	public byte[] Data { get; init; } = Array.Empty<byte>();

	/// <summary>
	/// ID файла
	/// </summary>
	public Guid FileId { get; init; }

	/// <summary>
	/// Общий размер файла в байтах
	/// </summary>
	public long TotalFileSize { get; init; }

	/// <summary>
	/// Запрошенное смещение
	/// </summary>
	public long Offset { get; init; }

	/// <summary>
	/// Фактически прочитано байтов
	/// </summary>
	public long BytesRead { get; init; }

	/// <summary>
	/// Версия файла
	/// </summary>
	public int Version { get; init; }

	/// <summary>
	/// MIME-тип файла
	/// </summary>
	public string MimeType { get; init; } = string.Empty;

	/// <summary>
	/// Хеш данных (если запрошено)
	/// </summary>
	public string? DataHash { get; init; }

	/// <summary>
	/// Хеш всего файла
	/// </summary>
	public string FileHash { get; init; } = string.Empty;

	/// <summary>
	/// Время последнего изменения
	/// </summary>
	public DateTime LastModifiedAt { get; init; }

	/// <summary>
	/// Метаданные файла
	/// </summary>
	public FileMetadata? Metadata { get; init; }

	/// <summary>
	/// Сообщение (например, при ошибке)
	/// </summary>
	public string Message { get; init; } = string.Empty;
}

/// <summary>
/// Метаданные файла
/// </summary>
public class FileMetadata
{
	/// <summary>
	/// Nullable, like the project id on the file entity.
	/// </summary>
	public Guid? ProjectId { get; init; }
	/// <summary>
	/// The string properties here default to empty rather than null when they are not set.
	/// </summary>
	public string CreatedBy { get; init; } = string.Empty;
	public DateTime CreatedAt { get; init; }
	/// <summary>
	/// Null means no lock information is reported for the file.
	/// </summary>
	public FileLockInfo? Lock { get; init; }
	public int VersionCount { get; init; }
	public string Path { get; init; } = string.Empty;
	public string Name { get; init; } = string.Empty;
}

/// <summary>
/// Информация о блокировке файла
/// </summary>
public class FileLockInfo
{
	public Guid LockId { get; init; }
	public string UserName { get; init; } = string.Empty;
	/// <summary>
	/// A numeric id, the same type the lock release service uses to look up user names. The lock id
	/// itself is a Guid.
	/// </summary>
	public long UserId { get; init; }
	public DateTime LockedAt { get; init; }
	public string MachineName { get; init; } = string.Empty;
}
