using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.Services.Images;

/// <summary>
/// Статус обработки одной заявки на конвертацию.
/// </summary>
public enum HeicConversionItemStatus
{
    /// <summary>HEIC→JPG создан, исходный HEIC удалён (если <c>deleteOriginalAfterConversion</c>).</summary>
    Success,

    /// <summary>JPG создан, но исходный HEIC удалить не удалось — файл остался на диске.</summary>
    SuccessOriginalDeleteFailed,

    /// <summary>JPG уже был, пропуск без перезаписи.</summary>
    Skipped,

    /// <summary>Файл не найден, ошибка открытия/кодирования или неправильное расширение.</summary>
    Failed
}

/// <summary>
/// Результат обработки одного файла в батче — <see cref="MagickHeicConversionService"/>.
/// </summary>
public sealed class HeicFileConversionItem
{
    /// <summary>Исходный файл, который пытались обработать.</summary>
    public required string SourcePath { get; init; }

    /// <summary>Результирующий JPG. Может быть вычислен и до записи (Skipped/Failed кейсы).</summary>
    public string? JpgPath { get; init; }

    public HeicConversionItemStatus Status { get; init; }

    /// <summary>Человекочитаемое описание результата/ошибки.</summary>
    public string? Message { get; init; }

    /// <summary>Признак, что после конвертации исходный HEIC был удалён.</summary>
    public bool OriginalDeleted { get; init; }
}

/// <summary>
/// Сервис пакетной офлайн-конвертации HEIC/HEIF-файлов в JPEG
/// через Magick.NET с фиксированным качеством <see cref="JpegQuality"/>.
/// JPG записывается рядом с исходником.
/// </summary>
public class MagickHeicConversionService : IHeicConversionService
{
    /// <summary>Качество JPG-вывода.</summary>
    public const int JpegQuality = 90;

    private readonly IFileService _fileService;
    private readonly ILogger<MagickHeicConversionService> _logger;

    public MagickHeicConversionService(IFileService fileService, ILogger<MagickHeicConversionService> logger)
    {
        _fileService = fileService;
        _logger = logger;
    }

    /// <summary>
    /// Files are converted one at a time and in order. A failure in one file is recorded as an item
    /// and the batch goes on. Cancellation throws, and the results gathered so far are not
    /// returned.
    /// </summary>
    public async Task<HeicConversionResult> ConvertBatchAsync(
        IReadOnlyList<HeicConversionInput> files,
        bool deleteOriginalAfterConversion,
        IProgress<HeicConversionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var items = new List<HeicFileConversionItem>();
        var successCount = 0;
        var skippedCount = 0;
        var failedCount = 0;
        var deletedCount = 0;

        for (var i = 0; i < files.Count; i++)
        {
            // Checked before each file, so a cancel takes effect between files.
            cancellationToken.ThrowIfCancellationRequested();
            var input = files[i];
            // The progress reported next uses a 1-based index: the third of five files reports
            // CurrentIndex 3 and TotalCount 5.
            var currentFileName = Path.GetFileName(input.PhysicalPath);

            // Прогресс сообщается до запуска работы в Task.Run.
            progress?.Report(new HeicConversionProgress
            {
                CurrentIndex = i + 1,
                TotalCount = files.Count,
                CurrentFileName = currentFileName
            });

            // Task.Run keeps the synchronous Magick decode and file I/O off the caller's thread.
            // After ConfigureAwait(false) the loop continues on a pool thread, so progress reaches
            // the UI only if the IProgress marshals it, as Progress<T> does.
            var item = await Task.Run(
                () => ConvertSingle(input, deleteOriginalAfterConversion, cancellationToken),
                cancellationToken).ConfigureAwait(false);

            items.Add(item);
            // SuccessOriginalDeleteFailed counts as a success but not as a deletion. With deletion
            // on, 3 converted files with 1 failed delete give success 3 and deleted 2.
            switch (item.Status)
            {
                case HeicConversionItemStatus.Success:
                    successCount++;
                    if (item.OriginalDeleted) deletedCount++;
                    break;
                case HeicConversionItemStatus.SuccessOriginalDeleteFailed:
                    successCount++;
                    break;
                case HeicConversionItemStatus.Skipped:
                    skippedCount++;
                    break;
                case HeicConversionItemStatus.Failed:
                    failedCount++;
                    break;
            }
        }

        _logger.LogInformation(
            "Пакетная конвертация HEIC завершена: успех={Success}, пропуск={Skipped}, ошибки={Failed}, удалено оригиналов={Deleted}",
            successCount, skippedCount, failedCount, deletedCount);

        return new HeicConversionResult
        {
            Items = items,
            SuccessCount = successCount,
            SkippedCount = skippedCount,
            FailedCount = failedCount,
            DeletedOriginalCount = deletedCount
        };
    }

    /// <summary>
    /// Only cancellation escapes this method; every other error becomes a Failed item.
    /// </summary>
    private HeicFileConversionItem ConvertSingle(HeicConversionInput input, bool deleteOriginalAfterConversion, CancellationToken cancellationToken)
    {
        var sourcePath = input.PhysicalPath;
        try
        {
            // Existence is checked before the extension, so a missing file reports "not found"
            // whatever its extension.
            if (!File.Exists(sourcePath))
            {
                return new HeicFileConversionItem
                {
                    SourcePath = sourcePath,
                    Status = HeicConversionItemStatus.Failed,
                    Message = "Файл не найден."
                };
            }

            if (!IsHeicExtension(sourcePath))
            {
                return new HeicFileConversionItem
                {
                    SourcePath = sourcePath,
                    Status = HeicConversionItemStatus.Failed,
                    Message = "Неподдерживаемое расширение (ожидается .heic или .heif)."
                };
            }

            // A file that passed File.Exists is not a root, so the directory is not null. A bare
            // file name gives an empty directory, and the JPG then goes to the working directory.
            var dir = Path.GetDirectoryName(sourcePath)!;
            var nameWithoutExt = Path.GetFileNameWithoutExtension(sourcePath);
            // The extension is always lowercase: C:\Photos\IMG_1.HEIC becomes C:\Photos\IMG_1.jpg.
            var jpgPath = Path.Combine(dir, nameWithoutExt + ".jpg");

            // An existing JPG is never overwritten. On a skip the HEIC is also kept, even when
            // deletion was asked for.
            if (File.Exists(jpgPath))
            {
                return new HeicFileConversionItem
                {
                    SourcePath = sourcePath,
                    JpgPath = jpgPath,
                    Status = HeicConversionItemStatus.Skipped,
                    Message = $"Файл «{Path.GetFileName(jpgPath)}» уже существует."
                };
            }

            // This is the last cancellation check before decoding; once the image is opened, the
            // conversion runs to the end.
            cancellationToken.ThrowIfCancellationRequested();
            // The constructor reads and decodes the whole file; the using block frees the image's
            // native memory.
            using (var image = new global::ImageMagick.MagickImage(sourcePath))
            {
                // Перед записью в JPEG приводим цветовое пространство к sRGB.
                image.ColorSpace = global::ImageMagick.ColorSpace.sRGB;
                image.Format = global::ImageMagick.MagickFormat.Jpeg;
                image.Quality = JpegQuality;
                image.Write(jpgPath);
            }

            _logger.LogDebug("HEIC→JPG: {Source} → {Jpg}", sourcePath, jpgPath);

            // Without deletion the item is still Success, with OriginalDeleted left false.
            if (!deleteOriginalAfterConversion)
            {
                return new HeicFileConversionItem
                {
                    SourcePath = sourcePath,
                    JpgPath = jpgPath,
                    Status = HeicConversionItemStatus.Success,
                    Message = "Готово."
                };
            }

            // Deletion is reached only after the JPG write succeeded, so the HEIC is never removed
            // without a JPG beside it. A cancel at this point throws and leaves both files on
            // disk.
            var (deleted, deleteError) = TryDeleteOriginal(input, cancellationToken);
            if (deleted)
            {
                return new HeicFileConversionItem
                {
                    SourcePath = sourcePath,
                    JpgPath = jpgPath,
                    Status = HeicConversionItemStatus.Success,
                    Message = "Готово, исходный файл удалён.",
                    OriginalDeleted = true
                };
            }

            return new HeicFileConversionItem
            {
                SourcePath = sourcePath,
                JpgPath = jpgPath,
                Status = HeicConversionItemStatus.SuccessOriginalDeleteFailed,
                Message = deleteError ?? "JPG создан, не удалось удалить исходный HEIC."
            };
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the general catch below cannot turn a cancel into a Failed item and let
            // the batch continue.
            throw;
        }
        catch (Exception ex)
        {
            // Corrupt input, decoding errors and write errors all end here. JpgPath is left unset
            // even though it was already worked out.
            _logger.LogWarning(ex, "Ошибка конвертации HEIC: {Path}", sourcePath);
            return new HeicFileConversionItem
            {
                SourcePath = sourcePath,
                Status = HeicConversionItemStatus.Failed,
                Message = ex.Message
            };
        }
    }

    /// <summary>
    /// Удаляет исходный HEIC-файл: через VFS (<see cref="IFileService.DeleteFile"/>), если задан
    /// виртуальный путь, иначе напрямую через <see cref="File.Delete"/>.
    /// </summary>
    private (bool Deleted, string? Error) TryDeleteOriginal(HeicConversionInput input, CancellationToken cancellationToken)
    {
        // Kept outside the try, so a cancel propagates instead of being reported as a delete
        // failure.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // A non-empty virtual path takes precedence: the physical file is then not deleted
            // directly, even when the VFS delete fails.
            if (!string.IsNullOrEmpty(input.VirtualPath))
            {
                if (_fileService.DeleteFile(input.VirtualPath, false))
                    return (true, null);

                return (false, "Не удалось удалить файл через VFS.");
            }

            // File.Delete does not throw for a missing file, so a file that has already vanished
            // counts as deleted.
            File.Delete(input.PhysicalPath);
            return (true, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось удалить оригинал HEIC: {Path}", input.PhysicalPath);
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Расширения, которые считаются HEIC-заявками для этого отдельного режима офлайн-конвертации.
    /// Только именно эти формы — JPG/PNG/BMP/WEBP и прочее отклоняются <see cref="IsHeicExtension"/>.
    /// Регистр не важен (<c>OrdinalIgnoreCase</c>).
    /// </summary>
    private static readonly string[] HeicExtensions = [".heic", ".heif"];

    /// <summary>Проверяет, что у файла расширение HEIC/HEIF.</summary>
    public static bool IsHeicExtension(string path)
    {
        // Only the last extension counts: "a.heic.bak" gives ".bak" and is rejected, and a name
        // with no extension gives "" and is rejected.
        var ext = Path.GetExtension(path);
        return HeicExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase);
    }
}
