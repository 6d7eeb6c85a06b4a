namespace BrameLor.Application.VFS.Commands.MoveFile;

/// <summary>
/// Результат выполнения команды MoveFileCommand
/// </summary>
public class MoveFileCommandResult
{
    /// <summary>
    /// ID перемещенного корневого элемента
    /// </summary>
    public Guid FileId { get; set; }

    /// <summary>
    /// Исходный путь
    /// </summary>
    public string SourcePath { get; set; } = string.Empty;

    /// <summary>
    /// Новый путь после перемещения
    /// </summary>
    public string DestinationPath { get; set; } = string.Empty;

    /// <summary>
    /// Является ли перемещенный элемент папкой
    /// </summary>
    public bool IsDirectory { get; set; }

    /// <summary>
    /// Количество перемещенных файлов
    /// </summary>
    public int MovedFilesCount { get; set; }

    /// <summary>
    /// Количество перемещенных папок (включая подпапки)
    /// </summary>
    public int MovedDirectoriesCount { get; set; }

    /// <summary>
    /// Общий размер перемещенных файлов в байтах
    /// </summary>
    public long TotalMovedBytes { get; set; }

    /// <summary>
    /// Время перемещения
    /// </summary>
    public DateTime MovedAt { get; set; }

    /// <summary>
    /// Был ли заменен существующий файл
    /// </summary>
    public bool ReplacedExisting { get; set; }

    /// <summary>
    /// Было ли выполнено перемещение в физическом хранилище
    /// </summary>
    public bool PhysicalStorageMoved { get; set; }

    /// <summary>
    /// Количество версий, успешно перемещённых в физическом хранилище
    /// </summary>
    public int PhysicalVersionsMoved { get; set; }

    /// <summary>
    /// Количество версий, файлы которых отсутствовали на диске (не считается ошибкой)
    /// </summary>
    public int PhysicalVersionsMissing { get; set; }

    /// <summary>
    /// Количество версий, перемещение которых завершилось ошибкой
    /// </summary>
    public int PhysicalVersionsFailed { get; set; }

    /// <summary>
    /// Список перемещенных элементов
    /// </summary>
    public List<MovedItemInfo> MovedItems { get; set; } = new();

    /// <summary>
    /// Предупреждения, возникшие при перемещении
    /// </summary>
    public List<string> Warnings { get; set; } = new();

    /// <summary>
    /// Сообщение о результате
    /// </summary>
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Информация о перемещенном элементе
/// </summary>
public class MovedItemInfo
{
    /// <summary>
    /// ID элемента
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Старый путь
    /// </summary>
    public string OldPath { get; init; } = string.Empty;

    /// <summary>
    /// Новый путь
    /// </summary>
    public string NewPath { get; init; } = string.Empty;

    /// <summary>
    /// Тип элемента
    /// </summary>
    public MovedItemType Type { get; init; }

    /// <summary>
    /// Размер файла (для файлов)
    /// </summary>
    public long Size { get; init; }

    /// <summary>
    /// Заблокирован ли был файл
    /// </summary>
    public bool WasLocked { get; init; }

    /// <summary>
    /// Количество версий файла
    /// </summary>
    public int VersionCount { get; init; }
}
