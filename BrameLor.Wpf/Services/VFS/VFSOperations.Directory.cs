/*
 * Serves directory listing, per-name lookup and close for the virtual file system's WinFsp
 * callbacks. On the first call of an enumeration, ReadDirectoryEntry builds a DirectoryContext
 * from the server listing plus the in-memory files in _localFileMetadata that sit in the same
 * folder. Each later call hands out one entry by advancing CurrentIndex. GetDirInfoByName resolves
 * one child path, first from the local metadata and data dictionaries, then from the server. Both
 * report the size of pending buffered data when _fileSystemHandler holds some for the path, and
 * round the allocation size up to ALLOCATION_UNIT.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.Services.VFS;

internal partial class VFSOperations
{
    /// <summary>
    /// Читает записи директории
    /// </summary>
    public override bool ReadDirectoryEntry(
        object FileNode0,
        object FileDesc,
        string Pattern,
        string Marker,
        ref object Context,
        out string EntryFileName,
        out Fsp.Interop.FileInfo FileInfo)
    {
        // The out parameters are set up front so that every early return and the catch block leave
        // them defined, as an empty name and a zeroed FileInfo.
        EntryFileName = string.Empty;
        FileInfo = new Fsp.Interop.FileInfo();

        try
        {
            // FileNode0 must be the FileContext of the directory being listed; anything else ends
            // the enumeration with false.
            var context = FileNode0 as FileContext;
            if (context == null)
            {
                _logger.LogError("❌ ReadDirectoryEntry: Invalid file context");
                return false;
            }

            _logger.LogDebug("📁 ReadDirectoryEntry ВЫЗВАН: Path='{Path}', Pattern='{Pattern}', Marker='{Marker}'", 
                context.FileName, Pattern ?? "<null>", Marker ?? "<null>");

            // При первом вызове обращаемся к серверу, чтобы получить актуальное состояние папки
            IEnumerable<VirtualFileInfo>? serverFiles = null;

            // A Context that is not a DirectoryContext marks the start of an enumeration. Once the
            // listing is built it is stored back into Context, so later calls of the same
            // enumeration skip the server request and continue from CurrentIndex.
            if (Context == null || Context is not DirectoryContext)
            {
                _logger.LogDebug("🆕 ReadDirectoryEntry: Первый вызов, инициализируем контекст");

                _logger.LogDebug("🌐 ReadDirectoryEntry: Запрос к API для Path='{Path}'", context.FileName);
                // The async server call runs on a pool thread and is waited on synchronously,
                // because this callback has to return its result directly.
                serverFiles = Task.Run(async () => await _fileSystemHandler.GetDirectoryContentsAsync(context.FileName)).Result;

                // A null listing ends the enumeration with no entries. An empty listing does not,
                // since local in-memory files may still be added below.
                if (serverFiles == null)
                {
                    _logger.LogWarning("📁 ReadDirectoryEntry: API вернул null для Path='{Path}'", context.FileName);
                    return false;
                }

                _logger.LogDebug("📁 ReadDirectoryEntry: API вернул {FileCount} файлов для Path='{Path}'", 
                    serverFiles.Count(), context.FileName);

                // Объединяем серверные файлы с локально созданными временными файлами (которые ещё в памяти)
                var combinedFiles = serverFiles.ToList();
                
                // Добавляем временные файлы из буфера в текущей папке
                var normalizedDirPath = context.FileName.TrimEnd('\\');
                // Each in-memory file whose parent folder matches this directory is merged in.
                // Both sides are compared with forward slashes, no trailing slash and ignoring
                // case. For example, the key \Docs\x.tmp gives parent \Docs, which becomes /Docs
                // and matches a listed path \Docs\. For the root, both sides reduce to an empty
                // string.
                foreach (var entry in _localFileMetadata)
                {
                    var tempFilePath = entry.Key;
                    var tempFileInfo = entry.Value;
                    var tempFileDir = Path.GetDirectoryName(tempFilePath)?.Replace("\\", "/").TrimEnd('/') ?? "";
                    var normalizedDir = normalizedDirPath.Replace("\\", "/");
                    
                    if (tempFileDir.Equals(normalizedDir, StringComparison.OrdinalIgnoreCase))
                    {
                        // Проверяем, не дублируется ли файл (если сервер его уже вернул)
                        if (!combinedFiles.Any(f => f.Name.Equals(tempFileInfo.Name, StringComparison.OrdinalIgnoreCase)))
                        {
                            // Reached only when no entry, server or local, already has this name
                            // ignoring case, so each name is listed once and a server entry wins
                            // over a local one.
                            combinedFiles.Add(tempFileInfo);
                            _logger.LogDebug("⚡ ReadDirectoryEntry: Добавлен временный файл [{Category}] в список каталога: {FileName}, size={Size}", 
                                TemporaryFileDetector.GetTemporaryFileCategory(tempFilePath), tempFileInfo.Name, tempFileInfo.Size);
                        }
                    }
                }
                
                // The temporary count is derived as the combined count minus the server count;
                // serverFiles is enumerated again for each Count call.
                _logger.LogDebug("📁 ReadDirectoryEntry: Итоговый список содержит {TotalCount} файлов (API: {ApiCount}, Временных: {TempCount})", 
                    combinedFiles.Count, serverFiles.Count(), combinedFiles.Count - serverFiles.Count());

                // Инициализируем контекст с объединённым списком файлов
                var dirContext = new DirectoryContext
                {
                    Files = combinedFiles,
                    CurrentIndex = 0,
                    IsInitialized = true
                };

                // Оптимизация: используем маркер для быстрого поиска позиции
                if (!string.IsNullOrEmpty(Marker))
                {
                    // When enumeration resumes after a Marker name, the listing continues just
                    // after it: if Marker is at index 2, CurrentIndex becomes 3. This name match
                    // is exact and case-sensitive, and if nothing matches, the listing starts from
                    // the first entry.
                    var markerIndex = dirContext.Files.FindIndex(f => f.Name == Marker);
                    if (markerIndex >= 0)
                    {
                        dirContext.CurrentIndex = markerIndex + 1;
                        _logger.LogDebug("🔖 ReadDirectoryEntry: Найден маркер '{Marker}', продолжаем с индекса {Index}", Marker, dirContext.CurrentIndex);
                    }
                }

                // The caller passes this object back through the ref parameter on each following
                // call of the same enumeration.
                Context = dirContext;
            }
            else
            {
                _logger.LogTrace("🔄 ReadDirectoryEntry: Продолжение, текущий индекс: {Index}/{Total}", 
                    ((DirectoryContext)Context).CurrentIndex, ((DirectoryContext)Context).Files.Count);
            }

            // From here on Context is a DirectoryContext, either just created or confirmed by the
            // check above.
            var dirContext_actual = (DirectoryContext)Context!;

            // Проверяем, не закончились ли файлы
            if (dirContext_actual.CurrentIndex >= dirContext_actual.Files.Count)
            {
                // Returning false signals the end of the listing. An empty folder also returns
                // false on its very first call.
                _logger.LogDebug("🏁 ReadDirectoryEntry: Все файлы обработаны, возвращаем false");
                return false;
            }

            var fileInfo = dirContext_actual.Files[dirContext_actual.CurrentIndex];
            // The index is advanced before the entry is filled in, so an exception later in this
            // call still moves the enumeration past that entry.
            dirContext_actual.CurrentIndex++;

            _logger.LogTrace("📄 ReadDirectoryEntry: Возвращаем [{Current}/{Total}]: '{Name}', Attr=\"{Attr}\", Size={Size}", 
                dirContext_actual.CurrentIndex, dirContext_actual.Files.Count, fileInfo.Name, fileInfo.IsDirectory ? "Directory" : "File", fileInfo.Size);

            EntryFileName = fileInfo.Name;

            // Собираем размер с учётом буферизованной записи (в памяти)
            long effectiveDirSize = fileInfo.Size;
            // The child path uses a single backslash separator; for the root \, trimming leaves an
            // empty prefix and the path becomes \name.
            var dirEntryFullPath = context.FileName.TrimEnd('\\') + "\\" + fileInfo.Name;
            // Data still waiting to be uploaded overrides the listed size, so the entry shows the
            // length of the pending data rather than the size the server reported.
            if (_fileSystemHandler.TryGetPendingFileData(dirEntryFullPath, out var dirBufferedData) && dirBufferedData != null)
            {
                effectiveDirSize = dirBufferedData.Length;
            }

            // AllocationSize rounds the size up to whole ALLOCATION_UNIT blocks: with a unit of
            // 4096, a size of 5000 gives (5000+4095)/4096 = 2 units, or 8192 bytes, and a size of
            // 0 stays 0. ChangeTime reuses LastWriteTime.
            FileInfo = new Fsp.Interop.FileInfo
            {
                FileAttributes = (uint)fileInfo.Attributes,
                FileSize = (ulong)effectiveDirSize,
                AllocationSize = (ulong)((effectiveDirSize + ALLOCATION_UNIT - 1) / ALLOCATION_UNIT) * ALLOCATION_UNIT,
                CreationTime = (ulong)SafeToFileTimeUtc(fileInfo.CreationTime),
                LastAccessTime = (ulong)SafeToFileTimeUtc(fileInfo.LastAccessTime),
                LastWriteTime = (ulong)SafeToFileTimeUtc(fileInfo.LastWriteTime),
                ChangeTime = (ulong)SafeToFileTimeUtc(fileInfo.LastWriteTime),
                IndexNumber = (ulong)fileInfo.GetHashCode(),
                HardLinks = 1
            };

            _logger.LogTrace("✅ ReadDirectoryEntry: Успешно вернули '{FileName}'", EntryFileName);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception ends the enumeration with false and leaves Context as it was at that
            // point.
            _logger.LogError(ex, "💥 ReadDirectoryEntry ОШИБКА: {Message}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Получает информацию о файле/директории по имени в директории (quick stat)
    /// </summary>
    public override int GetDirInfoByName(
        object FileNode0,
        object FileDesc,
        string FileName,
        out string NormalizedName,
        out Fsp.Interop.FileInfo FileInfo)
    {
        _logger.LogDebug("🔍 GetDirInfoByName ВЫЗВАН: FileName='{FileName}'", FileName);
        
        // The out values are defined before any return, including the not-found and error paths.
        NormalizedName = string.Empty;
        FileInfo = new Fsp.Interop.FileInfo();

        try
        {
            // An invalid node is reported as name-not-found rather than as a failure.
            var context = FileNode0 as FileContext;
            if (context == null)
            {
                _logger.LogWarning("⚠️ GetDirInfoByName: Невалидный FileContext для '{FileName}'", FileName);
                return STATUS_OBJECT_NAME_NOT_FOUND;
            }

            // Полный путь файла = путь директории + имя файла
            var dirPath = context.FileName;
            var fullPath = string.IsNullOrEmpty(dirPath) || dirPath == "\\" 
                ? "\\" + FileName 
                : dirPath + "\\" + FileName;

            _logger.LogDebug("🔍 GetDirInfoByName: Полный путь '{FullPath}' (Dir='{DirPath}', File='{FileName}')", 
                fullPath, dirPath, FileName);

            // ПРИОРИТЕТ 1: Ищем в локальном хранилище (_localFileMetadata)
            if (_localFileMetadata.TryGetValue(fullPath, out var localFileInfo) && 
                _localFileData.TryGetValue(fullPath, out var tempData))
            {
                // A local entry is used only when both its metadata and its data buffer exist. Its
                // size comes from the data buffer's Length, its access time is the current time
                // and its IndexNumber stays zero.
                NormalizedName = FileName;
                FileInfo = new Fsp.Interop.FileInfo
                {
                    FileAttributes = (uint)localFileInfo.Attributes,
                    FileSize = (ulong)tempData.Length,
                    AllocationSize = (ulong)((tempData.Length + ALLOCATION_UNIT - 1) / ALLOCATION_UNIT) * ALLOCATION_UNIT,
                    CreationTime = (ulong)SafeToFileTimeUtc(localFileInfo.CreationTime),
                    LastAccessTime = (ulong)SafeToFileTimeUtc(DateTime.UtcNow),
                    LastWriteTime = (ulong)SafeToFileTimeUtc(localFileInfo.LastWriteTime),
                    ChangeTime = (ulong)SafeToFileTimeUtc(localFileInfo.LastWriteTime),
                    IndexNumber = 0,
                    HardLinks = 1
                };

                _logger.LogDebug("✅ GetDirInfoByName: Найден временный файл '{FullPath}'", fullPath);
                return STATUS_SUCCESS;
            }

            // ПРИОРИТЕТ 2: Запрашиваем с сервера
            var fileInfo = _fileSystemHandler.GetFileInfoAsync(fullPath).GetAwaiter().GetResult();
            
            // The server lookup above is waited on synchronously; a null result means the name
            // does not exist on the server either.
            if (fileInfo == null)
            {
                _logger.LogDebug("❌ GetDirInfoByName: Файл '{FullPath}' не найден", fullPath);
                return STATUS_OBJECT_NAME_NOT_FOUND;
            }

            NormalizedName = FileName;

            // Учитываем буферизованные данные для точного размера
            long actualSizeDirInfo = fileInfo.Size;
            // As in ReadDirectoryEntry, pending buffered data overrides the size the server
            // reported.
            if (_fileSystemHandler.TryGetPendingFileData(fullPath, out var bufferedData) && bufferedData != null)
            {
                actualSizeDirInfo = bufferedData.Length;
            }

            // Attributes are reduced here to Directory or Normal from IsDirectory. The local
            // branch and ReadDirectoryEntry pass the stored attributes through instead.
            FileInfo = new Fsp.Interop.FileInfo
            {
                FileAttributes = (uint)(fileInfo.IsDirectory ? FileAttributes.Directory : FileAttributes.Normal),
                FileSize = (ulong)actualSizeDirInfo,
                AllocationSize = (ulong)((actualSizeDirInfo + ALLOCATION_UNIT - 1) / ALLOCATION_UNIT) * ALLOCATION_UNIT,
                CreationTime = (ulong)SafeToFileTimeUtc(fileInfo.CreationTime),
                LastAccessTime = (ulong)SafeToFileTimeUtc(fileInfo.LastAccessTime),
                LastWriteTime = (ulong)SafeToFileTimeUtc(fileInfo.LastWriteTime),
                ChangeTime = (ulong)SafeToFileTimeUtc(fileInfo.LastWriteTime),
                IndexNumber = (ulong)fileInfo.GetHashCode(),
                HardLinks = 1
            };

            // The logged Size is the server value, not the one possibly replaced by buffered data.
            _logger.LogDebug("✅ GetDirInfoByName: Успешно получена информация о '{FullPath}' (Size={Size}, IsDir={IsDir})", 
                fullPath, fileInfo.Size, fileInfo.IsDirectory);
            return STATUS_SUCCESS;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "💥 GetDirInfoByName ОШИБКА для '{FileName}': {Message}", FileName, ex.Message);
            // Exceptions map to a generic failure status, distinct from the not-found result
            // above.
            return STATUS_UNSUCCESSFUL;
        }
    }

    /// <summary>
    /// Закрывает файл или директорию
    /// </summary>
    public override void Close(object FileNode0, object FileDesc)
    {
        // Every failure is logged and swallowed, since Close has no status to return.
        try
        {
            _logger.LogDebug("Close: {FileName}", (FileNode0 as FileContext)?.FileName ?? "UNKNOWN");
            
            if (FileNode0 is FileContext context)
            {
                LogMethodCall(nameof(Close), context.FileName);
                
                // Проверяем, не зависли ли буферы после Cleanup
                if (_writeBuffers.ContainsKey(context.FileName))
                {
                    // Close expects Cleanup to have emptied the write buffer and the pending
                    // upload for this path; leftovers are only logged here, not flushed.
                    _logger.LogWarning("⚠️ Close: writeBuffer остался после Cleanup для {FileName}", context.FileName);
                }
                
                if (_fileSystemHandler.HasPendingFile(context.FileName))
                {
                    _logger.LogWarning("⚠️ Close: pendingFile остался после Cleanup для {FileName}", context.FileName);
                }
                
                // Удаляем временный файл из буфера записи
                if (TemporaryFileDetector.IsTemporaryFile(context.FileName))
                {
                    // Only for temporary files is the write buffer entry dropped. The data in
                    // _localFileData and _localFileMetadata is not touched, so the file stays
                    // listable after close.
                    _writeBuffers.TryRemove(context.FileName, out _);
                }
                
                // The server lock is released while the context is still intact; only then is the
                // context disposed and unregistered.
                TryReleaseWriteHandleServerLock(context, nameof(Close));
                context.Dispose();
                UnregisterOpenContext(context);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to close file");
        }
    }
}
