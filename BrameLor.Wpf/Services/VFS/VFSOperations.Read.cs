/*
 * Answers WinFsp requests for file metadata and file reads, and gathers writes into per-file
 * buffers before sending them to the file system handler. GetFileInfo tries sources in this order:
 * temporary files held in memory, pending upload data, the L0 metadata cache, then the server.
 * Read tries temporary files, the read cache, pending data, the active write buffer, then the
 * server. Both block on the handler's async calls. BufferedWrite keeps one contiguous buffer per
 * file name in _writeBuffers. It calls FlushWriteBuffer on a seek-back, on a forward gap, or once
 * the buffer reaches MaxBufferSize. FlushWriteBuffer fills _readCache so reads during the upload
 * find the data, writes the buffer, then invalidates caches and raises change notifications.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Threading;
using Fsp;
using FileInfo = Fsp.Interop.FileInfo;
using Microsoft.Extensions.Logging;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Helpers;

namespace BrameLor.Wpf.Services.VFS
{
    /// <summary>
    /// Файловые операции для WinFsp VFS
    /// </summary>
    internal partial class VFSOperations : FileSystemBase, IDisposable
    {
        /// <summary>
        /// Получить информацию о файле
        /// </summary>
        public override int GetFileInfo(object FileNode0, object FileDesc, out FileInfo FileInfo)
{
    // Any exception thrown below, including an AggregateException from a blocking .Result, ends in
    // the catch, which returns STATUS_UNSUCCESSFUL with a zeroed FileInfo.
    try
    {
        // FileInfo is an out parameter, so it is assigned before the first early return; every
        // branch below then fills fields on this instance.
        FileInfo = new FileInfo();
        _logger.LogDebug("GetFileInfo: {FileName}", (FileNode0 as FileContext)?.FileName ?? "UNKNOWN");
        var context = FileNode0 as FileContext;
        if (context == null)
        {
            _logger.LogError("Invalid file context");
            return STATUS_INVALID_PARAMETER;
        }

        // The root path "\" is answered by GetRootDirectoryInfo alone, without the server or any
        // cache.
        if (context.FileName == @"\")
        {
            FileInfo = GetRootDirectoryInfo();
            return STATUS_SUCCESS;
        }
        _logger.LogTrace("📄 GetFileInfo called for: {FileName}", context.FileName);
        
        // ✅ Проверяем, является ли файл временным (локальный файл в памяти)
        if (TemporaryFileDetector.IsTemporaryFile(context.FileName))
        {
            // The category is used only in log messages; it does not change which metadata is
            // returned.
            var tempFileCategory = TemporaryFileDetector.GetTemporaryFileCategory(context.FileName);
            _logger.LogTrace("⚡ GetFileInfo для локального временного файла [{Category}]: {FileName}", 
                tempFileCategory, context.FileName);
            
            // Возвращаем метаданные из локального хранилища
            if (_localFileMetadata.TryGetValue(context.FileName, out var alias))
            {
                // Stored metadata for the temporary file takes precedence over anything derived
                // from its stored content.
                FileInfo.FileAttributes = (uint)alias.Attributes;
                FileInfo.FileSize = (ulong)alias.Size;
                // This branch and the content-only branch use AlignToAllocationUnit, while the
                // cache and server branches round inline with ALLOCATION_UNIT.
                FileInfo.AllocationSize = AlignToAllocationUnit(FileInfo.FileSize);
                FileInfo.CreationTime = (ulong)SafeToFileTimeUtc(alias.CreationTime);
                FileInfo.LastAccessTime = (ulong)SafeToFileTimeUtc(alias.LastAccessTime);
                FileInfo.LastWriteTime = (ulong)SafeToFileTimeUtc(alias.LastWriteTime);
                // No separate change time is kept for these entries, so ChangeTime copies
                // LastWriteTime.
                FileInfo.ChangeTime = FileInfo.LastWriteTime;
                // The index number comes from the path string's hash. The int-to-ulong cast
                // sign-extends a negative hash in an unchecked context, so -1 becomes
                // 18446744073709551615.
                FileInfo.IndexNumber = (ulong)context.FileName.GetHashCode();
                FileInfo.HardLinks = 1;

                _logger.LogDebug("✅ GetFileInfo из памяти [{Category}]: {FileName}, size={Size}",
                    tempFileCategory, context.FileName, FileInfo.FileSize);
                return STATUS_SUCCESS;
            }
            
            // Если метаданных нет, создаём базовые метаданные по содержимому
            _localFileData.TryGetValue(context.FileName, out var tempFileData);
            // With no metadata and no stored content, the temporary file is still reported as
            // existing, with size 0 and the current time, rather than as not found.
            var fileSize = tempFileData?.Length ?? 0;
            // All four timestamps share this one value, so creation, access, write and change
            // times are identical.
            var currentTime = SafeToFileTimeUtc(DateTime.UtcNow);

            FileInfo.FileAttributes = (uint)System.IO.FileAttributes.Normal;
            FileInfo.FileSize = (ulong)fileSize;
            FileInfo.AllocationSize = AlignToAllocationUnit(FileInfo.FileSize);
            FileInfo.CreationTime = (ulong)currentTime;
            FileInfo.LastAccessTime = (ulong)currentTime;
            FileInfo.LastWriteTime = (ulong)currentTime;
            FileInfo.ChangeTime = (ulong)currentTime;
            FileInfo.IndexNumber = (ulong)context.FileName.GetHashCode();
            FileInfo.HardLinks = 1;

            _logger.LogDebug("✅ GetFileInfo из содержимого в памяти [{Category}]: {FileName}, size={Size}",
                tempFileCategory, context.FileName, FileInfo.FileSize);
            return STATUS_SUCCESS;
        }
        
        // ✅ Проверяем pending данные ДО запроса с сервера
        if (_fileSystemHandler.TryGetPendingFileData(context.FileName, out var pendingData) && pendingData != null)
        {
            // Even with pending data present, attributes and timestamps come from the server. The
            // call blocks this WinFsp thread until the lookup finishes.
            var info = Task.Run(async () => 
            {
                return await _fileSystemHandler.GetFileInfoAsync(context.FileName);
            }).Result;
            
            // If the server returns null here, control falls through to the L0 cache and then to a
            // second server request below.
            if (info != null)
            {
                // ✅ Используем размер из pending данных (полный новый файл)
                FileInfo.FileAttributes = (uint)info.Attributes;
                // The size comes from the pending bytes, because the pending buffer holds the
                // whole new file and the server's size may still be the old one.
                FileInfo.FileSize = (ulong)pendingData.Length;
                FileInfo.AllocationSize = AlignToAllocationUnit(FileInfo.FileSize);
                FileInfo.CreationTime = (ulong)info.CreationTime.ToFileTimeUtc();
                FileInfo.LastAccessTime = (ulong)info.LastAccessTime.ToFileTimeUtc();
                FileInfo.LastWriteTime = (ulong)info.LastWriteTime.ToFileTimeUtc();
                FileInfo.ChangeTime = FileInfo.LastWriteTime;
                // Here the index number is the hash of the returned info object, not of the path
                // as in the temporary-file branch.
                FileInfo.IndexNumber = (ulong)info.GetHashCode();
                FileInfo.HardLinks = 1;

                // Pending metadata is applied first and the write-buffer size adjustment second,
                // so the adjustment sees the values already overridden. The cache and server
                // branches keep the same order.
                context.ApplyPendingMetadata(ref FileInfo);
                AdjustFileSizeForWriteBuffer(context.FileName, ref FileInfo);

                _logger.LogDebug("📦 GetFileInfo: pending override для {FileName}, size={Size:N0}",
                    context.FileName, FileInfo.FileSize);
                return STATUS_SUCCESS;
            }
        }
        
        // ✅ Проверяем кэш метаданных (Layer 0)
        if (_l0MetadataCache.TryGetValue(context.FileName, out var cachedMetadata) &&
            DateTime.UtcNow - cachedMetadata.CacheTime < L0_CACHE_TTL)
        {
            // A hit is used only while the entry is younger than L0_CACHE_TTL. A stale entry falls
            // through to the server and is overwritten at the cache store below.
            var info = cachedMetadata.Info;
            FileInfo.FileAttributes = (uint)info.Attributes;
            FileInfo.FileSize = (ulong)info.Size;
            // Rounds the size up to a whole number of allocation units. With a unit of 4096, a
            // size of 5000 gives (5000 + 4095) / 4096 * 4096 = 8192, and a size of 0 stays 0.
            FileInfo.AllocationSize = (FileInfo.FileSize + ALLOCATION_UNIT - 1) / ALLOCATION_UNIT * ALLOCATION_UNIT;
            FileInfo.CreationTime = (ulong)info.CreationTime.ToFileTimeUtc();
            FileInfo.LastAccessTime = (ulong)info.LastAccessTime.ToFileTimeUtc();
            FileInfo.LastWriteTime = (ulong)info.LastWriteTime.ToFileTimeUtc();
            FileInfo.ChangeTime = FileInfo.LastWriteTime;
            FileInfo.IndexNumber = (ulong)info.GetHashCode();
            FileInfo.HardLinks = 1;

            context.ApplyPendingMetadata(ref FileInfo);
            AdjustFileSizeForWriteBuffer(context.FileName, ref FileInfo);

            _logger.LogTrace("[L0-CACHE HIT] GetFileInfo: {FileName}", context.FileName);
            return STATUS_SUCCESS;
        }
        
        // Обычный файл - получаем информацию асинхронно с сервера
        var fileInfo = Task.Run(async () => 
        {
            // Slow path: a blocking server lookup, taken only when the temporary, pending and
            // fresh-cache checks above did not answer.
            return await _fileSystemHandler.GetFileInfoAsync(context.FileName);
        }).Result;
        
        // A null result is not cached, so the next call for the same name asks the server again.
        if (fileInfo == null)
        {
            _logger.LogWarning("File not found: {FileName}", context.FileName);
            return STATUS_OBJECT_NAME_NOT_FOUND;
        }
        
        // The raw server info is cached with the current time before the pending and write-buffer
        // adjustments, so a cache hit repeats those adjustments on each call.
        _l0MetadataCache[context.FileName] = (fileInfo, DateTime.UtcNow);

        FileInfo.FileAttributes = (uint)fileInfo.Attributes;
        FileInfo.FileSize = (ulong)fileInfo.Size;
        FileInfo.AllocationSize = (FileInfo.FileSize + ALLOCATION_UNIT - 1) / ALLOCATION_UNIT * ALLOCATION_UNIT;  // ✅ Округляем до единицы размещения
        FileInfo.CreationTime = (ulong)fileInfo.CreationTime.ToFileTimeUtc();
        FileInfo.LastAccessTime = (ulong)fileInfo.LastAccessTime.ToFileTimeUtc();
        FileInfo.LastWriteTime = (ulong)fileInfo.LastWriteTime.ToFileTimeUtc();
        FileInfo.ChangeTime = FileInfo.LastWriteTime;
        FileInfo.IndexNumber = (ulong)fileInfo.GetHashCode();
        FileInfo.HardLinks = 1;
        
        // Applied after the server values so that unsent local changes win over what the server
        // reports.
        context.ApplyPendingMetadata(ref FileInfo);
        AdjustFileSizeForWriteBuffer(context.FileName, ref FileInfo);
        
        return STATUS_SUCCESS;
    }
    catch (Exception ex)
    {
        _logger.LogError(ex, "Failed to get file info");
        // Resets FileInfo so that fields filled before the failure are not returned with the error
        // status.
        FileInfo = new FileInfo();
        return STATUS_UNSUCCESSFUL;
    }
}

        /// <summary>
        /// Прочитать данные из файла
        /// </summary>
        public override int Read(object FileNode0, object FileDesc, IntPtr Buffer, ulong Offset, uint Length, out uint BytesTransferred)
        {
            // As in GetFileInfo, any exception not handled below returns STATUS_UNSUCCESSFUL with
            // zero bytes transferred.
            try
            {
                // Set first so that every early error or EOF return reports zero bytes.
                BytesTransferred = 0;
                var context = FileNode0 as FileContext;
                if (context == null)
                {
                    _logger.LogError("Invalid file context");
                    return STATUS_INVALID_PARAMETER;
                }
                _logger.LogDebug("Read called for: {FileName}, Offset: {Offset}, Length: {Length}",
                    context.FileName, Offset, Length);

                // Логируем вызов чтения
                LogMethodCall("Read", context.FileName);
        
                // ✅ Проверяем, является ли файл временным (локальный файл в памяти)
                if (TemporaryFileDetector.IsTemporaryFile(context.FileName))
                {
                    // Temporary files are served only from _localFileData and never reach the
                    // caches or the server.
                    var tempFileCategory = TemporaryFileDetector.GetTemporaryFileCategory(context.FileName);
                    _logger.LogTrace("⚡ Чтение из локального временного файла [{Category}]: {FileName}, offset={Offset}, length={Length}",
                        tempFileCategory, context.FileName, Offset, Length);
            
                    // Читаем из локального хранилища
                    if (!_localFileData.TryGetValue(context.FileName, out var tempFileData))
                    {
                        _logger.LogTrace("⚠️ Временный файл не найден в памяти: {FileName}", context.FileName);
                        BytesTransferred = 0;
                        // A temporary name with no stored content reads as end of file, not as a
                        // missing file.
                        return STATUS_END_OF_FILE;
                    }
                    
                    if (tempFileData.Length == 0)
                    {
                        _logger.LogTrace("⚠️ Временный файл пустой: {FileName}", context.FileName);
                        BytesTransferred = 0;
                        return STATUS_END_OF_FILE;
                    }
                    
                    // Проверяем корректность Offset
                    if (Offset >= (ulong)tempFileData.Length)
                    {
                        // The offset is at or past the stored length, so nothing is copied and EOF
                        // is returned.
                        _logger.LogTrace("⚡ Чтение за пределами временного файла: offset={Offset}, fileSize={FileSize}",
                            Offset, tempFileData.Length);
                        BytesTransferred = 0;
                        return STATUS_END_OF_FILE;
                    }
                    
                    // Вычисляем количество байт для чтения
                    int availableBytes = (int)(tempFileData.Length - (long)Offset);
                    // Clamps the read to the bytes left. For 100 stored bytes, offset 60 and a
                    // request of 4096, availableBytes is 40 and 40 bytes are copied.
                    int bytesToRead = Math.Min((int)Length, availableBytes);
                    
                    if (bytesToRead > 0)
                    {
                        // Копируем данные
                        Marshal.Copy(tempFileData.Buffer, (int)Offset, Buffer, bytesToRead);
                        // Only bytesToRead bytes were copied, so BytesTransferred can be less than
                        // Length on a short tail read.
                        BytesTransferred = (uint)bytesToRead;
                
                        _logger.LogDebug("✅ Прочитано из памяти: {FileName} -> {BytesTransferred} байт",
                            context.FileName, BytesTransferred);
                    }
                    else
                    {
                        BytesTransferred = 0;
                    }

                    // Returns the literal 0, which is the NTSTATUS success value, the same as
                    // STATUS_SUCCESS returned elsewhere.
                    return 0;
                }
        
                // ✅ Быстрый путь: Проверяем read cache
                if (_readCache.TryGetValue(context.FileName, out var cachedData))
                {
                    // The access time is refreshed on any lookup hit, even when the offset then
                    // falls outside the cached data.
                    _readCacheAccessTime[context.FileName] = DateTime.UtcNow;
        
                    // An offset beyond the cached array does not return EOF here; control falls
                    // through to pending data, the write buffer and the server.
                    if (Offset < (ulong)cachedData.Length)
                    {
                        var available = (ulong)cachedData.Length - Offset;
                        // Math.Min takes the uint request and the ulong remainder, so the smaller
                        // value is converted to int before copying.
                        var toRead = (int)Math.Min(Length, available);
                
                        if (toRead > 0)
                        {
                            // The cached array holds the file from byte 0, so the file offset is
                            // used directly as the source index.
                            Marshal.Copy(cachedData, (int)Offset, Buffer, toRead);
                            BytesTransferred = (uint)toRead;
                            _logger.LogDebug("⚡ Read from CACHE: {BytesTransferred} bytes for {FileName}",
                                BytesTransferred, context.FileName);
                            return STATUS_SUCCESS;
                        }
                    }
                }
        
                // ✅ Проверяем pending данные - файл загружается на сервер
                if (_fileSystemHandler.TryGetPendingFileData(context.FileName, out var pendingData) && pendingData != null)
                {
                    // Pending data holds the whole file being uploaded, so it answers every read
                    // of this name: inside its range with data, beyond it with EOF, without asking
                    // the server.
                    if (Offset < (ulong)pendingData.Length)
                    {
                        var available = pendingData.Length - (long)Offset;
                        // For 10,000 pending bytes, offset 8,000 and a request of 4,096, available
                        // is 2,000 and 2,000 bytes are copied.
                        var toRead = (int)Math.Min((int)Length, available);
                
                        if (toRead > 0)
                        {
                            Marshal.Copy(pendingData, (int)Offset, Buffer, toRead);
                            BytesTransferred = (uint)toRead;
                            _logger.LogDebug("⚡ Read from _pendingFullFile (write-in-progress): {Bytes} bytes for {FileName}",
                                toRead, context.FileName);
                            return STATUS_SUCCESS;
                        }
                    }
                    // Чтение за пределами загружаемых данных - возвращаем EOF
                    BytesTransferred = 0;
                    return STATUS_END_OF_FILE;
                }
        
                // ✅ Проверяем активный WriteBuffer
                if (_writeBuffers.TryGetValue(context.FileName, out var writeBuffer) && writeBuffer.ActualDataLength > 0 &&
                    Offset >= (ulong)writeBuffer.Offset &&
                    Offset < (ulong)(writeBuffer.Offset + writeBuffer.ActualDataLength))
                {
                    // This branch runs only when Offset lies inside [buffer Offset, buffer Offset
                    // + ActualDataLength). Reads outside that window skip the buffer and go to the
                    // server.
                    if (Offset < (ulong)(writeBuffer.Offset + writeBuffer.ActualDataLength))
                    {
                        // For a buffer at offset 1,000 holding 500 bytes, a read at 1,200 gets 300
                        // bytes, copied from Data index 200.
                        var available = writeBuffer.Offset + writeBuffer.ActualDataLength - (long)Offset;
                        var toRead = (int)Math.Min((int)Length, available);
                
                        if (toRead > 0)
                        {
                            // The source index is relative to the buffer's base offset, because
                            // Data[0] corresponds to file offset writeBuffer.Offset.
                            Marshal.Copy(writeBuffer.Data, (int)((long)Offset - writeBuffer.Offset), Buffer, toRead);
                            BytesTransferred = (uint)toRead;
                            _logger.LogDebug("⚡ Read from _writeBuffer (write-in-progress): {Bytes} bytes for {FileName}",
                                toRead, context.FileName);
                            return STATUS_SUCCESS;
                        }
                    }
                    BytesTransferred = 0;
                    return STATUS_END_OF_FILE;
                }
        
                // Медленный путь: Загружаем файл с сервера асинхронно
                byte[] fileData;
                try
                {
                    // Only the requested range is fetched. The returned array starts at Offset,
                    // not at the start of the file. The blocking .Result wraps failures in an
                    // AggregateException.
                    fileData = _fileSystemHandler.ReadFileAsync(context.FileName, (long)Offset, (int)Length).Result;
                }
                catch (AggregateException ae) when (ae.InnerException is FileNotFoundException)
                {
                    _logger.LogWarning("⚠️ Read: Файл не найден физически {FileName} - возвращаем STATUS_OBJECT_NAME_NOT_FOUND",
                        context.FileName);

                    // All three catches handle a missing file the same way, whether the exception
                    // arrives wrapped, nested or direct. They drop cached metadata so the next
                    // GetFileInfo goes back to the server.
                    InvalidateMetadataCache(context.FileName);
                    
                    return STATUS_OBJECT_NAME_NOT_FOUND;
                }
                catch (Exception ex) when (ex.InnerException is FileNotFoundException)
                {
                    _logger.LogWarning("⚠️ Read: Файл не найден физически {FileName} - возвращаем STATUS_OBJECT_NAME_NOT_FOUND",
                        context.FileName);

                    InvalidateMetadataCache(context.FileName);
                    
                    return STATUS_OBJECT_NAME_NOT_FOUND;
                }
                catch (FileNotFoundException)
                {
                    _logger.LogWarning("⚠️ Read: Файл не найден физически {FileName} - возвращаем STATUS_OBJECT_NAME_NOT_FOUND",
                        context.FileName);

                    InvalidateMetadataCache(context.FileName);
                    
                    return STATUS_OBJECT_NAME_NOT_FOUND;
                }
                
                // Нет данных (чтение на или за концом файла) - возвращаем EOF
                if (fileData == null || fileData.Length == 0)
                {
                    // A null or empty reply means the offset is at or past the end on the server,
                    // which WinFsp expects as EOF.
                    return STATUS_END_OF_FILE;
                }

                // The copy is clamped to Length in case the reply is longer than requested. It is
                // copied from index 0 because the reply already starts at Offset.
                BytesTransferred = (uint)Math.Min((long)fileData.Length, Length);
                Marshal.Copy(fileData, 0, Buffer, (int)BytesTransferred);

                _logger.LogDebug("Read completed: {BytesTransferred} bytes", BytesTransferred);
        
                return STATUS_SUCCESS;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to read file");
                BytesTransferred = 0;
                return STATUS_UNSUCCESSFUL;
            }
        }
        #region Write Buffer Management
        
        /// <summary>
        /// Записать данные в файл (с буферизацией)
        /// </summary>
        private void BufferedWrite(string fileName, byte[] data, long offset)
        {
            // Every failure in this method is rethrown, so the caller never treats a failed write
            // as done.
            try
            {
                _logger.LogTrace("📝 BufferedWrite: {FileName}, offset={Offset}, length={Length}",
                    fileName, offset, data.Length);

                // ✅ Получаем ожидаемый размер файла из кэша (для правильного выбора размера буфера)
                _expectedFileSizes.TryGetValue(fileName, out var expectedFileSize);
                
                // ✅ ОПТИМАЛЬНЫЙ РАЗМЕР БУФЕРА: на основе ожидаемого размера файла
                var optimalBufferSize = GetOptimalBufferSize(expectedFileSize);
                    
                // The first write to a name creates an empty buffer based at this write's offset.
                // Its MaxBufferSize is fixed from the expected size known at that moment; without
                // an entry the expected size is 0.
                var writeBuffer = _writeBuffers.GetOrAdd(fileName, _ => 
                {
                    _logger.LogDebug("🆕 Создан новый буфер записи для {FileName}, MaxBufferSize={MaxBuffer:N0} байт (ожидаемый размер файла: {ExpectedSize:N0} байт)",
                        fileName, optimalBufferSize, expectedFileSize);
                    return new WriteBuffer
                    {
                        Data = Array.Empty<byte>(), // Data grows incrementally; empty until first write
                        Offset = offset,
                        LastWriteTime = DateTime.UtcNow,
                        ActualDataLength = 0,
                        MaxBufferSize = optimalBufferSize // ✅ Фиксированный размер для этого файла
                    };
                });

                // Refreshed on every write, including writes that trigger a flush below.
                writeBuffer.LastWriteTime = DateTime.UtcNow;

                // ✅ проверяем нужен ли flush буфера
                //
                // Условия для flush:
                // 1. Seek-back: новый offset < buffer.Offset — flush и создаём новый буфер
                // 2. Forward-gap: новый offset > конец данных буфера — flush и создаём новый буфер
                //    (иначе силовое заполнение пробела нулями создаёт артефакты в файле)
                var needsFlush = false;
                
                // Example: a buffer at offset 4096 followed by a write at 0 is a seek-back. The
                // buffered bytes are flushed and a new buffer starts at 0.
                if (offset < writeBuffer.Offset)
                {
                    // Seek-back: новый offset меньше базового — flush накопленное, сброс базового буфера
                    _logger.LogDebug("🔀 BufferedWrite: Seek-back для {FileName}: " +
                        "новый offset={NewOffset} < buffer.Offset={BufferOffset}. Flush текущего буфера и создание нового.",
                        fileName, offset, writeBuffer.Offset);
                    
                    needsFlush = true;
                }
                else if (writeBuffer.ActualDataLength > 0 &&
                         offset > writeBuffer.Offset + writeBuffer.ActualDataLength)
                {
                    // ✅ Forward-gap: offset оставляет незаполненный промежуток после ActualDataLength.
                    _logger.LogDebug("🔀 BufferedWrite: Forward-gap для {FileName}: " +
                        "новый offset={NewOffset} > bufferEnd={BufferEnd}. Flush текущего буфера и создание нового.",
                        fileName, offset, writeBuffer.Offset + writeBuffer.ActualDataLength);
                    
                    // A write exactly at the buffer's end is contiguous and does not trigger this.
                    // With a buffer at 0 holding 4096 bytes, a write at 4096 appends, but a write
                    // at 8192 flushes.
                    needsFlush = true;
                }

                if (needsFlush)
                {
                    // An empty buffer is simply replaced. FlushWriteBuffer removes the entry from
                    // _writeBuffers, and the assignment below puts the new buffer in its place.
                    if (writeBuffer.ActualDataLength > 0)
                    {
                        FlushWriteBuffer(fileName);
                    }
                    
                    // Создаём новый буфер с новым базовым offset
                    writeBuffer = new WriteBuffer
                    {
                        Data = Array.Empty<byte>(),
                        Offset = offset,
                        LastWriteTime = DateTime.UtcNow,
                        ActualDataLength = 0,
                        MaxBufferSize = optimalBufferSize
                    };
                    _writeBuffers[fileName] = writeBuffer;
                }
                
                // Проверяем нужно ли расширить буфер
                var neededSize = (offset + data.Length) - writeBuffer.Offset;
                
                // Расширяем буфер incrementally: at least 2x growth, capped at MaxBufferSize
                if (neededSize > writeBuffer.Data.Length)
                {
                    // Growth is at least double, capped at MaxBufferSize. With 65,536 bytes
                    // allocated, 70,000 needed and a cap of 1,048,576, newSize is max(70000,
                    // 131072) = 131,072.
                    long newSize = Math.Min(Math.Max(neededSize, writeBuffer.Data.Length * 2L), writeBuffer.MaxBufferSize);
                    // A single write can need more than the cap. The array then grows to exactly
                    // the needed size, and the full-buffer check below flushes it at once.
                    if (neededSize > newSize)
                    {
                        // Write exceeds MaxBufferSize; allocate what's needed for this chunk
                        newSize = neededSize;
                    }
                    byte[] newBuffer = new byte[newSize];
                    
                    // Only the old array's contents are kept; bytes past ActualDataLength are
                    // zeros and are cut off at flush.
                    if (writeBuffer.Data.Length > 0)
                        Array.Copy(writeBuffer.Data, 0, newBuffer, 0, writeBuffer.Data.Length);
                    
                    writeBuffer.Data = newBuffer;
                }

                // Копируем данные в буфер
                Array.Copy(data, 0, writeBuffer.Data, offset - writeBuffer.Offset, data.Length);
                // Overwriting inside the buffer does not shrink it. With 1,000 bytes held, a
                // 100-byte write at relative offset 200 needs 300 and ActualDataLength stays
                // 1,000.
                writeBuffer.ActualDataLength = Math.Max(writeBuffer.ActualDataLength, neededSize);

                // ✅ НЕ flush здесь - буфер будет записан при:
                // 1. Заполнении буфера (проверяется ниже)
                // 2. Flush() (вызывается при закрытии файла из Cleanup)
                // Это позволяет буферизовать данные и объединять мелкие записи в большие блоки
                
                // ✅ Pure incremental: flush ONLY when buffer is full. Files larger than MaxBufferSize
                // are written in chunks: buffer → flush → buffer next chunk → flush... until done.
                if (writeBuffer.ActualDataLength >= writeBuffer.MaxBufferSize)
                {
                    _logger.LogDebug("💥 Принудительный flush буфера {FileName} (ActualDataLength={ActualSize:N0} bytes >= MaxBufferSize={MaxBuffer:N0} bytes)",
                        fileName, writeBuffer.ActualDataLength, writeBuffer.MaxBufferSize);
                    // After this flush the entry is gone, so the next write to the name creates a
                    // fresh buffer through GetOrAdd, based at that write's offset.
                    FlushWriteBuffer(fileName);
                }
            }
            catch (Exception ex)
            {
                // The storage-limit exception reaches the caller unwrapped. Any other failure,
                // such as a failed flush whose buffer stays in _writeBuffers, is logged and
                // rethrown, so the write is reported as failed.
                var unwrapped = UnwrapAggregated(ex);
                if (unwrapped is VfsStorageLimitException)
                {
                    // Rethrowing the unwrapped instance with throw resets its stack trace, unlike
                    // the bare throw used for other errors.
                    throw unwrapped;
                }
                _logger.LogError(ex, "Ошибка в BufferedWrite для {FileName}. Буфер сохранён для дальнейших записей.", fileName);
                throw;
            }
        }
        
        /// <summary>
        /// Записать данные буфера на диск
        /// </summary>
        private void FlushWriteBuffer(string fileName)
        {
            // Declared outside the try so the catch can put the removed buffer back.
            WriteBuffer? writeBuffer = null;
            try
            {
                // Taking the buffer out before sending it means a concurrent BufferedWrite starts
                // a new buffer instead of appending to the one being uploaded. No entry means
                // nothing to flush.
                if (!_writeBuffers.TryRemove(fileName, out writeBuffer))
                {
                    return;
                }

                // ✅ Читаем ожидаемый размер файла для диагностики
                _expectedFileSizes.TryGetValue(fileName, out var expectedFileSize);

                // ✅ КРИТИЧЕСКИ ВАЖНО: Записываем только ФАКТИЧЕСКИЕ данные (ActualDataLength), а не весь буфер!
                var actualSize = (int)writeBuffer.ActualDataLength;
                byte[] dataToWrite;
                // A fully used array is sent as is. Otherwise only the first ActualDataLength
                // bytes are copied, so unused capacity never reaches the file.
                if (actualSize == writeBuffer.Data.Length)
                {
                    dataToWrite = writeBuffer.Data;
                }
                else if (actualSize == 0)
                {
                    dataToWrite = Array.Empty<byte>();
                }
                else
                {
                    dataToWrite = new byte[actualSize];
                    Array.Copy(writeBuffer.Data, 0, dataToWrite, 0, actualSize);
                }

                // The end offset of the written range; it is used only for the log and the size
                // check below.
                var totalWritten = writeBuffer.Offset + actualSize;

                _logger.LogDebug("🚀 Flush буфера записи: {FileName}, offset={Offset}, actualSize={ActualSize:N0}, totalWritten={TotalWritten:N0}, expectedSize={Expected:N0}, allocatedSize={AllocSize:N0}",
                    fileName, writeBuffer.Offset, actualSize, totalWritten, expectedFileSize, writeBuffer.Data.Length);
                
                // ✅ ДИАГНОСТИКА: Проверяем размер записи
                if (expectedFileSize > 0 && actualSize > 0)
                {
                    // Only logs. With an expected size of 1,000,000 and a flush ending at 50,000,
                    // the ratio is 0.05, below 0.1, so a warning is written; the write still goes
                    // ahead.
                    var sizeRatio = (double)totalWritten / expectedFileSize;
                    if (sizeRatio < 0.1 || sizeRatio > 10.0)
                    {
                        _logger.LogWarning("⚠️ Flush: размер сильно отличается от ожидаемого! Файл: {FileName}, ожидаемый={Expected:N0} байт, фактический={Actual:N0} байт, ratio={Ratio:F2}x",
                            fileName, expectedFileSize, totalWritten, sizeRatio);
                    }
                }
                
                // ✅ Заполнить _readCache ПЕРЕД upload.
                // Если приложение читает файл, пока upload идёт, Read() найдёт кэш вместо отдачи EOF.
                // В зависимости от решения ReadCacheFlushHelper кэш либо заменяется целиком,
                // либо поверх существующего кэша накладывается записанный диапазон.
                var cachedPendingData = false;
                // The read cache is touched only when the handler holds no pending file for this
                // name, because Read serves such names from the pending data instead.
                if (!_fileSystemHandler.HasPendingFile(fileName))
                {
                    _readCache.TryGetValue(fileName, out var existingReadCache);
                    // Decide receives the write offset and length, the current cached length (null
                    // when there is no cache entry) and whether a chunked spill path exists. It
                    // chooses Overlay, Replace, or neither.
                    var action = ReadCacheFlushHelper.Decide(
                        writeBuffer.Offset,
                        dataToWrite.Length,
                        existingReadCache?.Length,
                        _fileSystemHandler.HasChunkedWriteSpillPath(fileName));
                    // Overlay copies the written bytes into the existing cached array at the
                    // buffer's offset, in place, without changing _readCacheTotalSize. The flag
                    // then keeps that cache alive after the write.
                    if (action == ReadCacheFlushHelper.Action.Overlay && existingReadCache != null)
                    {
                        Array.Copy(dataToWrite, 0, existingReadCache, (int)writeBuffer.Offset, dataToWrite.Length);
                        _readCacheAccessTime[fileName] = DateTime.UtcNow;
                        cachedPendingData = true;
                        _logger.LogTrace("📦 _readCache overlay перед upload: {FileName}, offset={Offset}, size={Size:N0}",
                            fileName, writeBuffer.Offset, dataToWrite.Length);
                    }
                    else if (action == ReadCacheFlushHelper.Action.Replace)
                    {
                        // Replace stores the outgoing array itself and adds its length to the
                        // total. The flag stays false, so the entry serves reads only while the
                        // upload runs and is removed after a successful write.
                        _readCache[fileName] = dataToWrite;
                        Interlocked.Add(ref _readCacheTotalSize, dataToWrite.Length);
                        _readCacheAccessTime[fileName] = DateTime.UtcNow;
                        _logger.LogTrace("📦 _readCache заполнен перед upload (FullTransfer): {FileName}, {Size:N0} байт",
                            fileName, dataToWrite.Length);
                    }
                }

                // Записываем на диск напрямую (обходим дополнительную буферизацию)
                // ✅ ИСПОЛЬЗУЕМ БЛОКИРУЮЩИЙ ВЫЗОВ для гарантии записи
                var bytesWritten = _fileSystemHandler.WriteFileAsync(fileName, dataToWrite, writeBuffer.Offset, false).Result;

                // A negative result is only logged. The buffer has already been removed and is not
                // restored on this path, and no exception is raised.
                if (bytesWritten >= 0)
                {
                    _logger.LogTrace("✅ Буфер успешно записан: {FileName}, {Bytes} байт", fileName, bytesWritten);

                    // Invalidate metadata cache after successful flush so GetFileInfo returns
                    // fresh size. Skip for files with pending uploads.
                    if (!_fileSystemHandler.HasPendingFile(fileName))
                    {
                        // Cached metadata for the file is dropped so the next GetFileInfo fetches
                        // the new size.
                        InvalidateMetadataCache(fileName);
                        if (!cachedPendingData)
                        {
                            // Removes the Replace entry, or any older cached copy, so later reads
                            // go to the server.
                            RemoveFromReadCache(fileName);
                            _logger.LogTrace("🗑️ Read cache invalidated after flush: {FileName}", fileName);
                        }
                        else
                        {
                            _logger.LogTrace("🗑️ Read cache overlay сохранён после PatchAtStart flush: {FileName}", fileName);
                        }

                        // The parent directory's metadata and listing are invalidated too, since
                        // the file's size or time changed inside it.
                        var parentDir = Path.GetDirectoryName(fileName);
                        if (!string.IsNullOrEmpty(parentDir))
                        {
                            InvalidateMetadataCache(parentDir);
                            try
                            {
                                // Backslashes become forward slashes for the cache service. A
                                // listing invalidation failure is only logged and does not fail
                                // the flush.
                                var normalizedPath = parentDir.Replace('\\', '/');
                                _cacheService.InvalidateDirectoryContentsAsync(normalizedPath, CancellationToken.None).Wait();
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex, "Ошибка при инвалидации кэша содержимого директории после flush для {FileName}", fileName);
                            }
                        }
                        // The change notifications run on a background task so the flush does not
                        // wait for them; their errors are only logged.
                        Task.Run(() =>
                        {
                            try
                            {
                                NotifyOfChange(Fsp.Interop.NotifyAction.Modified, fileName, false);
                                if (!string.IsNullOrEmpty(parentDir))
                                {
                                    NotifyOfChange(Fsp.Interop.NotifyAction.Modified, parentDir, false);
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex, "Ошибка при уведомлении Explorer о flush буфера");
                            }
                        });
                    }
                    else
                    {
                        // With a pending file, cache invalidation and notifications are both
                        // skipped for this flush.
                        _logger.LogTrace("⏭️ ChunkedBuffered — пропускаем инвалидацию и уведомление проводника для {FileName}", fileName);
                    }
                }
                else
                {
                    _logger.LogError("❌ Ошибка записи буфера: {FileName}, result={Result}", fileName, bytesWritten);
                }
            }
            catch (Exception ex)
            {
                // After any error the buffer goes back under its name (unless a newer one took
                // its place), so the next flush sends its data again, and the error reaches the
                // caller; as in BufferedWrite, the storage-limit exception goes unwrapped.
                if (writeBuffer != null)
                {
                    // TryAdd does not replace a newer buffer that a concurrent write created under
                    // the same name; in that case the removed data is not put back.
                    _writeBuffers.TryAdd(fileName, writeBuffer);
                }
                // A storage-limit error is rethrown unwrapped, as in BufferedWrite, so callers can
                // match its type directly.
                var unwrapped = UnwrapAggregated(ex);
                if (unwrapped is VfsStorageLimitException)
                {
                    throw unwrapped;
                }
                _logger.LogError(ex, "Ошибка в FlushWriteBuffer для {FileName}", fileName);
                throw;
            }
        }
        #endregion
    }
}
