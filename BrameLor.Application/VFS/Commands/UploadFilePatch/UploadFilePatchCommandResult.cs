using System;

namespace BrameLor.Application.VFS.Commands.UploadFilePatch;

/// <summary>
/// Результат применения дельта-патча
/// </summary>
public class UploadFilePatchCommandResult
{
    /// <summary>
    /// Успешно ли применен патч
    /// </summary>
    public bool Success { get; init; } = false;

    /// <summary>
    /// Идентификатор файла
    /// </summary>
    public Guid FileId { get; init; }

    /// <summary>
    /// Новый номер версии после применения патча
    /// </summary>
    public int NewVersionNumber { get; init; }

    /// <summary>
    /// Хеш нового файла
    /// </summary>
    public string NewFileHash { get; init; } = string.Empty;

    /// <summary>
    /// Дата и время применения патча
    /// </summary>
    public DateTime AppliedAt { get; init; }

    /// <summary>
    /// Размер нового файла
    /// </summary>
    public long NewFileSize { get; init; }

    /// <summary>
    /// Размер экономленного трафика
    /// </summary>
    public double TrafficSaved { get; init; }

    /// <summary>
    /// Процент экономии трафика
    /// </summary>
    public double TrafficSavingRatio { get; init; }

    /// <summary>
    /// Время обработки патча
    /// </summary>
    public TimeSpan ProcessingTime { get; init; }

    /// <summary>
    /// Детальная информация о применении патча
    /// </summary>
    public PatchApplicationDetails? Details { get; init; }

    /// <summary>
    /// Сообщение о результате
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Удалена ли блокировка (при успешном применении патча)
    /// </summary>
    public bool LockRemoved { get; init; }

    /// <summary>
    /// Идентификатор удаленной блокировки (если была найдена и удалена в рамках транзакции)
    /// </summary>
    public Guid? RemovedLockId { get; init; }
}

/// <summary>
/// Детали применения патча
/// </summary>
public class PatchApplicationDetails
{
    /// <summary>
    /// Размер старой версии файла
    /// </summary>
    public long BaseVersionSize { get; init; }

    /// <summary>
    /// Размер патча
    /// </summary>
    public long PatchSize { get; init; }

    /// <summary>
    /// Размер результата
    /// </summary>
    public long ResultSize { get; init; }

    /// <summary>
    /// Время создания патча на клиенте
    /// </summary>
    public TimeSpan? ClientPatchCreationTime { get; init; }

    /// <summary>
    /// Время передачи патча по сети
    /// </summary>
    public TimeSpan? NetworkTransferTime { get; init; }

    /// <summary>
    /// Время применения патча на сервере
    /// </summary>
    public TimeSpan ServerPatchApplicationTime { get; init; }

    /// <summary>
    /// Общее время операции
    /// </summary>
    public TimeSpan TotalOperationTime { get; init; }

    /// <summary>
    /// Количество измененных блоков
    /// </summary>
    public int? ChangedBlocks { get; init; }

    /// <summary>
    /// Коэффициент изменения (0.0 - 1.0)
    /// </summary>
    public double ChangeRatio { get; init; }

    /// <summary>
    /// Информация о сжатии патча
    /// </summary>
    public PatchCompressionInfo? CompressionInfo { get; init; }
}

/// <summary>
/// Информация о сжатии патча
/// </summary>
public class PatchCompressionInfo
{
    /// <summary>
    /// Алгоритм сжатия
    /// </summary>
    public string CompressionAlgorithm { get; init; } = string.Empty;

    /// <summary>
    /// Размер до сжатия
    /// </summary>
    public long UncompressedSize { get; init; }

    /// <summary>
    /// Размер после сжатия
    /// </summary>
    public long CompressedSize { get; init; }

    /// <summary>
    /// Коэффициент сжатия (0.0 - 1.0)
    /// </summary>
    public double CompressionRatio { get; init; }
}
