/*
 * Handles writes, extended-attribute callbacks and flush for the virtual file system. Write
 * branches on the path. A file that TemporaryFileDetector classifies as temporary is written
 * straight into a growable TempFileBuffer in _localFileData, with its metadata kept in
 * _localFileMetadata, and never reaches the server. Any other file has its bytes copied and handed
 * to BufferedWrite, to be uploaded later when Flush calls FlushWriteBuffer. The extended-attribute
 * methods store nothing and report an empty set.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using System.Linq;

namespace BrameLor.Wpf.Services.VFS;

internal partial class VFSOperations
{
    /// <summary>
    /// Записывает данные в файл
    /// </summary>
    public override int Write(
        object FileNode0,
        object FileDesc,
        IntPtr Buffer,
        ulong Offset,
        uint Length,
        bool WriteToEndOfFile,
        bool ConstrainedIo,
        out uint BytesTransferred,
        out Fsp.Interop.FileInfo FileInfo)
    {
        try
        {
            // Инициализируем значения
            BytesTransferred = 0;
            // The out parameters are set first so every return, including the invalid-parameter
            // one, leaves them defined.
            FileInfo = new Fsp.Interop.FileInfo();
            
            if (FileNode0 is not FileContext context)
            {
                _logger.LogError("Invalid file context");
                return STATUS_INVALID_PARAMETER;
            }

            _logger.LogTrace("Write called for: {FileName}, Offset: {Offset}, Length: {Length}", context.FileName, Offset, Length);
            LogMethodCall(nameof(Write), context.FileName);

            // Буферизуем данные для записи - они будут отправлены при Flush
            // Удаляем из кеша метаданных, так как размер файла изменится
            _l0MetadataCache.TryRemove(context.FileName, out _);

            // Временные файлы хранятся локально в памяти
            if (TemporaryFileDetector.IsTemporaryFile(context.FileName))
            {
                _logger.LogTrace("⚡ Запись в локальный временный файл: {FileName}, offset={Offset}, length={Length}", 
                    context.FileName, Offset, Length);

                // Получаем или создаём буфер данных для этого файла
                // Используем TempFileBuffer для динамического роста (как WriteBuffer)
                var dataBuffer = _localFileData.GetOrAdd(context.FileName, _ => new TempFileBuffer(0));
                // The write modes are resolved against the current buffer length. WriteToEndOfFile
                // appends, so with 100 bytes held the write starts at 100. ConstrainedIo must not
                // grow the file: the offset is clamped to the length and Length is cut to what
                // remains. A 50-byte write at offset 80 of a 100-byte file copies 20 bytes; one at
                // offset 120 copies none.
                if (WriteToEndOfFile)
                    Offset = (ulong)dataBuffer.Length;
                else if (ConstrainedIo)
                {
                    if (Offset > (ulong)dataBuffer.Length) Offset = (ulong)dataBuffer.Length;
                    Length = (uint)Math.Min(Length, (ulong)dataBuffer.Length - Offset);
                }

                // Вычисляем требуемый размер
                var endOffset = (long)Offset + Length;
                // Capacity is grown before the copy so Marshal.Copy has room up to endOffset. The
                // logical Length is raised afterwards only when the write reaches past it, so
                // overwriting in the middle keeps the size.
                dataBuffer.EnsureCapacity(endOffset);

                // Копируем данные из буфера WinFsp в динамический буфер
                System.Runtime.InteropServices.Marshal.Copy(Buffer, dataBuffer.Buffer, (int)Offset, (int)Length);
                
                // Обновляем фактическую длину файла
                dataBuffer.Length = Math.Max(dataBuffer.Length, endOffset);

                _logger.LogDebug("✅ Данные записаны в память: {FileName}, offset={Offset}, length={Length}, totalSize={TotalSize}",
                    context.FileName, Offset, Length, dataBuffer.Length);

                // Создаём/обновляем метаданные с актуальным размером
                var tempFileGuid = GetTempFileGuid(context.FileName);
                // The metadata is rebuilt on every write with the new size and write time.
                // CreationTime is carried over from an existing entry; when there is none, the
                // current time is used.
                var fileInfo = new VirtualFileInfo
                {
                    Name = System.IO.Path.GetFileName(context.FileName),
                    VirtualPath = context.FileName,
                    IsDirectory = false,
                    Size = dataBuffer.Length,
                    FileId = tempFileGuid,
                    CreationTime = _localFileMetadata.TryGetValue(context.FileName, out var existingMeta) 
                        ? existingMeta.CreationTime 
                        : DateTime.UtcNow,
                    LastWriteTime = DateTime.UtcNow,  // ✅ Обновляем время модификации
                    LastAccessTime = DateTime.UtcNow,
                    Attributes = FileAttributes.Normal
                };
                // Replacing this entry is what makes the new size visible to ReadDirectoryEntry,
                // which lists local files from _localFileMetadata.
                _localFileMetadata[context.FileName] = fileInfo;

                // НЕ отправляем на сервер
                BytesTransferred = Length;
                // The returned FileInfo stamps all four times, CreationTime included, with the
                // current time, unlike the stored metadata above.
                FileInfo.FileAttributes = (uint)FileAttributes.Normal;
                FileInfo.FileSize = (ulong)dataBuffer.Length;
                FileInfo.AllocationSize = (FileInfo.FileSize + ALLOCATION_UNIT - 1) / ALLOCATION_UNIT * ALLOCATION_UNIT;
                var tempFileTime = (ulong)DateTime.UtcNow.ToFileTimeUtc();
                FileInfo.ChangeTime = FileInfo.CreationTime = FileInfo.LastAccessTime = FileInfo.LastWriteTime = tempFileTime;
                FileInfo.IndexNumber = (ulong)context.FileName.GetHashCode();
                FileInfo.HardLinks = 1;

                return STATUS_SUCCESS;
            }

            // For other files the write modes are resolved against the size GetFileInfo reports.
            // If that call fails, a zeroed FileInfo adjusted by AdjustFileSizeForWriteBuffer is
            // used instead.
            if (WriteToEndOfFile || ConstrainedIo)
            {
                if (GetFileInfo(context, null, out var currentInfo) != STATUS_SUCCESS)
                {
                    currentInfo = new Fsp.Interop.FileInfo();
                    AdjustFileSizeForWriteBuffer(context.FileName, ref currentInfo);
                }
                if (WriteToEndOfFile)
                    Offset = currentInfo.FileSize;
                else
                {
                    // A constrained write at or past end of file transfers nothing and succeeds
                    // with the current info. Otherwise Length is cut to the bytes before end of
                    // file, so 50 bytes at offset 80 of a 100-byte file becomes 20.
                    if (Offset >= currentInfo.FileSize)
                    {
                        FileInfo = currentInfo;
                        return STATUS_SUCCESS;
                    }
                    Length = (uint)Math.Min(Length, currentInfo.FileSize - Offset);
                }
            }

            // Проверка лимита размера загрузки
            if (IsOverUploadLimit((long)Offset + Length))
            {
                _logger.LogWarning(
                    "Write: {Path} offset+len={End:N0} > лимит {Max:N0} → STATUS_FILE_TOO_LARGE",
                    context.FileName,
                    (long)Offset + Length,
                    _fileSystemHandler.MaxUploadFileSizeBytes);
                // The end of the write, offset plus length, is what is checked. A refused write
                // transfers nothing and returns an empty FileInfo with STATUS_FILE_TOO_LARGE.
                BytesTransferred = 0;
                FileInfo = new Fsp.Interop.FileInfo();
                return STATUS_FILE_TOO_LARGE;
            }

            // Чтение из unmanaged: делаем managed-копию сразу (WinFsp может освободить Buffer после возврата)
            var data = new byte[Length];
            System.Runtime.InteropServices.Marshal.Copy(Buffer, data, 0, (int)Length);

            // Буферизуем данные для последующей записи при Flush
            BufferedWrite(context.FileName, data, (long)Offset);

            // Удаляем из кэша чтения для обеспечения консистентности
            RemoveFromReadCache(context.FileName);
            _logger.LogTrace("🗑️ Read cache invalidated after write: {FileName}", context.FileName);

            // The reported count is the possibly shortened Length; the bytes stay buffered until
            // Flush uploads them.
            BytesTransferred = Length;

            // Если информацию о файле получить не удалось, формируем её по буферизованным данным
            if (GetFileInfo(context, null, out FileInfo) != STATUS_SUCCESS)
            {
                // Корректируем размер файла с учетом буферизованных данных
                // так как Windows запрашивает размер сразу после записи
                FileInfo.FileAttributes = (uint)FileAttributes.Normal;
                // Предполагаемый размер = максимальный offset + length
                FileInfo.FileSize = Offset + Length;
                // The fallback size assumes this write ends the file at Offset + Length;
                // AdjustFileSizeForWriteBuffer then corrects it from the buffered data. The
                // allocation size rounds up to ALLOCATION_UNIT as elsewhere.
                FileInfo.AllocationSize = (FileInfo.FileSize + ALLOCATION_UNIT - 1) / ALLOCATION_UNIT * ALLOCATION_UNIT;
                var now = (ulong)DateTime.Now.ToFileTimeUtc();
                FileInfo.ChangeTime = FileInfo.CreationTime = FileInfo.LastAccessTime = FileInfo.LastWriteTime = now;
                FileInfo.IndexNumber = (ulong)context.FileName.GetHashCode();
                FileInfo.HardLinks = 1;
                
                AdjustFileSizeForWriteBuffer(context.FileName, ref FileInfo);
            }

            _logger.LogTrace("Write: Данные буферизованы для {FileName}, {Length} байт", context.FileName, Length);
            return STATUS_SUCCESS;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to write file");
            BytesTransferred = 0;
            FileInfo = new Fsp.Interop.FileInfo();
            // Exceptions are translated to an NTSTATUS by MapExceptionToNtStatus, with both out
            // values reset.
            return MapExceptionToNtStatus(ex);
        }
    }

    /// <summary>
    /// Получает расширенные атрибуты (Extended Attributes)
    /// </summary>
    public override int GetEa(
        object FileNode0,
        object FileDesc,
        IntPtr Ea,
        uint EaLength,
        out uint BytesTransferred)
    {
        // Either argument may carry the FileContext; it is used only to name the path in the log.
        var context = FileNode0 as FileContext ?? FileDesc as FileContext;
        var path = context?.FileName ?? "UNKNOWN";

        _logger.LogDebug("📋 GetEa ВЫЗВАН: Path='{Path}', MaxLength={Length}", path, EaLength);

        // Reporting success with zero bytes transferred tells the caller the file has no extended
        // attributes.
        BytesTransferred = 0;
        // Возвращаем пустые EA
        return STATUS_SUCCESS;
    }

    /// <summary>
    /// Устанавливает расширенные атрибуты (Extended Attributes)
    /// </summary>
    public override int SetEa(
        object FileNode0,
        object FileDesc,
        IntPtr Ea,
        uint EaLength,
        out Fsp.Interop.FileInfo FileInfo)
    {
        var context = FileNode0 as FileContext ?? FileDesc as FileContext;
        var path = context?.FileName ?? "UNKNOWN";

        // The EA buffer is never read. The call only returns the current file info, and the status
        // of GetFileInfo becomes the result.
        _logger.LogDebug("📋 SetEa ВЫЗВАН: Path='{Path}', EA Length={Length}", path, EaLength);

        // Возвращаем информацию о файле
        return GetFileInfo(FileNode0, FileDesc, out FileInfo);
    }

    /// <summary>
    /// Записей расширенных атрибутов нет — всегда возвращает false.
    /// </summary>
    public override bool GetEaEntry(
        object FileNode0,
        object FileDesc,
        ref object Context,
        out string EaName,
        out byte[] EaValue,
        out bool NeedEa)
    {
        var context = FileNode0 as FileContext ?? FileDesc as FileContext;
        var path = context?.FileName ?? "UNKNOWN";

        _logger.LogDebug("📋 GetEaEntry ВЫЗВАН: Path='{Path}'", path);

        EaName = string.Empty;
        EaValue = Array.Empty<byte>();
        NeedEa = false;
        // Returning false on the first call ends the enumeration with no entries, and Context is
        // left unchanged.
        return false;
    }

    /// <summary>
    /// Обновляет одну запись расширенных атрибутов; данные не сохраняются — только подтверждение.
    /// </summary>
    public override int SetEaEntry(
        object FileNode0,
        object FileDesc,
        ref object Context,
        string EaName,
        byte[]? EaValue,
        bool NeedEa)
    {
        // Neither EaName nor EaValue is stored; both only feed the log line, and EaValue, which
        // may be null, is never read.
        var context = FileNode0 as FileContext ?? FileDesc as FileContext;
        var path = context?.FileName ?? "UNKNOWN";

        _logger.LogDebug(
            "📋 SetEaEntry ВЫЗВАН: Path='{Path}', EA Name='{EaName}', NeedEa={NeedEa}",
            path,
            EaName,
            NeedEa);

        // Атрибуты не сохраняются, подтверждаем успех
        return STATUS_SUCCESS;
    }

    /// <summary>
    /// Сбрасывает буферизованные данные на сервер.
    /// Временные файлы на сервер не загружаются.
    /// </summary>
    public override int Flush(object FileNode0, object FileDesc, out Fsp.Interop.FileInfo FileInfo)
    {
        // The context comes from FileNode0, or from FileDesc when FileNode0 is null; these are
        // direct casts, not type tests.
        var context = (FileContext?)FileNode0 ?? (FileContext?)FileDesc;
        _logger.LogInformation("📝 Flush: {FileName} (Directory={IsDirectory})", context?.FileName ?? "unknown", context?.IsDirectory ?? false);

        try
        {
            // When neither argument carries a context, Flush fails with STATUS_INVALID_PARAMETER
            // and an empty FileInfo.
            if (context == null)
            {
                _logger.LogWarning("⚠️ Flush: Контекст файла null");
                FileInfo = new Fsp.Interop.FileInfo();
                return STATUS_INVALID_PARAMETER;
            }
            LogMethodCall(nameof(Flush), context.FileName);
            
            // Локальный временный файл: пропускаем FlushWriteBuffer, данные остаются в памяти
            if (TemporaryFileDetector.IsTemporaryFile(context.FileName))
            {
                var category = TemporaryFileDetector.GetTemporaryFileCategory(context.FileName);
                _logger.LogDebug("⚡ Flush: Временный файл [{Category}] - НЕ отправляем на сервер: {FileName}", 
                    category, context.FileName);
                
                // Возвращаем информацию об этом локальном временном файле
                FileInfo = BuildFileInfoSnapshot(context, context.FileName);
                // Temporary files have nothing to upload. The snapshot is built directly, and the
                // pending metadata held on the context is applied over it before returning.
                context.ApplyPendingMetadata(ref FileInfo);
                
                _logger.LogInformation("✅ Flush: Временный файл [{Category}] обработан локально - {FileName}, Size={Size} байт", 
                    category, context.FileName, FileInfo.FileSize);
                return STATUS_SUCCESS;
            }
            
            // Проверяем, есть ли буфер записи для файла
            if (_writeBuffers.TryGetValue(context.FileName, out var buffer))
            {
                _logger.LogDebug("⚡ Flush: Принудительный flush буфера записи для {FileName}, размер буфера={Size} байт", 
                    context.FileName, buffer.Data.Length);
                // Only a path with an entry in _writeBuffers is uploaded. Without one the step is
                // skipped, and Flush still succeeds with a fresh snapshot.
                FlushWriteBuffer(context.FileName);
            }
            else
            {
                _logger.LogTrace("Flush: Нет активного буфера записи для {FileName}", context.FileName);
            }
            
            // Получаем актуальную информацию о файле
            FileInfo = BuildFileInfoSnapshot(context, context.FileName);
            // Pending metadata from the context is applied on top of the snapshot, after the
            // upload has run.
            context.ApplyPendingMetadata(ref FileInfo);
            
            _logger.LogInformation("✅ Flush: Успешно - {FileName}, Size={Size} байт", context.FileName, FileInfo.FileSize);
            
            return STATUS_SUCCESS;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Flush: Ошибка для {FileName}", context?.FileName ?? "unknown");
            FileInfo = new Fsp.Interop.FileInfo();
            // Failures, including those thrown by FlushWriteBuffer, return an empty FileInfo and a
            // status from MapExceptionToNtStatus.
            return MapExceptionToNtStatus(ex);
        }
    }
}
