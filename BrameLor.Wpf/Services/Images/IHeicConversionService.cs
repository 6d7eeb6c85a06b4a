using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BrameLor.Wpf.Services.Images;

/// <summary>Одна HEIC/HEIF-заявка для пакетной конвертации.</summary>
public sealed class HeicConversionInput
{
    /// <summary>Полный путь к существующему файлу HEIC.</summary>
    public required string PhysicalPath { get; init; }

    /// <summary>Виртуальный путь файла; если задан, оригинал удаляется через VFS.</summary>
    public string? VirtualPath { get; init; }
}

/// <summary>Прогресс батча для UI.</summary>
public sealed class HeicConversionProgress
{
    /// <summary>1-based индекс текущей заявки.</summary>
    public int CurrentIndex { get; init; }

    public int TotalCount { get; init; }

    /// <summary>Имя файла для статуса UI.</summary>
    public string CurrentFileName { get; init; } = "";
}

/// <summary>Итог всего батча конвертации.</summary>
public sealed class HeicConversionResult
{
    public IReadOnlyList<HeicFileConversionItem> Items { get; init; } = Array.Empty<HeicFileConversionItem>();

    public int SuccessCount { get; init; }

    public int SkippedCount { get; init; }

    public int FailedCount { get; init; }

    public int DeletedOriginalCount { get; init; }
}

/// <summary>Сервис пакетной офлайн-конвертации HEIC/HEIF-изображений в JPEG.</summary>
public interface IHeicConversionService
{
    /// <summary>
    /// Конвертирует переданные файлы HEIC/HEIF в JPG с качеством 90.
    /// Существующие JPG не перезаписываются, файлы других форматов отклоняются.
    /// CPU-работа выполняется вне UI-потока.
    /// </summary>
    Task<HeicConversionResult> ConvertBatchAsync(
        IReadOnlyList<HeicConversionInput> files,
        bool deleteOriginalAfterConversion,
        IProgress<HeicConversionProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
