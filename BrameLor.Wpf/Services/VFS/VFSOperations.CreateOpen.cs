/*
 * Handles the WinFsp create, open and overwrite callbacks for the virtual drive. Names that
 * TemporaryFileDetector marks as temporary are kept only in memory, in _localFileData and
 * _localFileMetadata. All other names go through the file system handler. Open registers a
 * FileContext before doing anything that can fail. For handles with write-data access it takes or
 * reuses a server lock per path and counts write handles. For handles with read-data access it can
 * load a small file's whole content into _readCache, keeping _readCacheTotalSize in step with it.
 * Overwrite truncates a file in memory or on the server, and OverwriteEx only forwards to it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Fsp;
using Fsp.Interop;
using Microsoft.Extensions.Logging;
using NTSTATUS = System.Int32;
using FspFileInfo = Fsp.Interop.FileInfo;

namespace BrameLor.Wpf.Services.VFS
{
    internal partial class VFSOperations : FileSystemBase, IDisposable
    {
        /// <summary>
        /// Creates a file or directory. Temporary files are built entirely in memory and return
        /// success without calling PerformCreate. All other items are handed to PerformCreate,
        /// which fills the out values. NormalizedName is always the incoming name unchanged. Any
        /// exception becomes STATUS_INVALID_PARAMETER, and the out values keep whatever had been
        /// assigned by then.
        /// </summary>
        public override Int32 CreateEx(
            String FileName,
            UInt32 CreateOptions,
            UInt32 GrantedAccess,
            UInt32 FileAttributes,
            Byte[] SecurityDescriptor,
            UInt64 AllocationSize,
            IntPtr ExtraBuffer,
            UInt32 ExtraLength,
            Boolean ExtraBufferIsReparsePoint,
            out Object FileNode0,
            out Object FileDesc,
            out FspFileInfo FileInfo,
            out String NormalizedName)
        {
            // The out values are assigned before the try so that the catch block can return
            // without assigning them again; C# requires every out parameter to be assigned on
            // every return path.
            FileNode0 = null;
            FileDesc = null;
            FileInfo = default;
            NormalizedName = FileName;

            try
            {
                _logger.LogInformation("🆕 CreateEx ВЫЗВАН: '{FileName}', Создание={CreateOptions}, Атрибуты={FileAttributes}, AllocationSize={AllocationSize}", 
                    FileName, CreateOptions, FileAttributes, AllocationSize);

                // Определяем тип элемента
                bool isDirectory = (CreateOptions & FILE_DIRECTORY_FILE) != 0;
                // Only the FILE_DIRECTORY_FILE bit of CreateOptions decides this. Because the
                // temporary-file branch below also requires !isDirectory, a directory is never
                // created in memory even if its name looks temporary.
                _logger.LogInformation("📁 CreateEx: {ItemType} - {FileName}", 
                    isDirectory ? "ПАПКА" : "ФАЙЛ", FileName);

                // ==============================================================================
                // ⚡ ОПТИМИЗАЦИЯ: Временные файлы создаются ТОЛЬКО локально
                // ==============================================================================
                if (!isDirectory && TemporaryFileDetector.IsTemporaryFile(FileName))
                {
                    // The category is used only in log messages, so it does not change how the
                    // file is created.
                    string tempCategory = TemporaryFileDetector.GetTemporaryFileCategory(FileName);
                    
                    _logger.LogInformation("⚡ Временный файл обнаружен [{Category}]: {FileName} - создаем только локально в L1/L2", 
                        tempCategory, FileName);

                    // Создаем файловый контекст для локального файла
                    var localFileContext = new FileContext
                    {
                        FileName = FileName,
                        IsDirectory = false
                    };

                    // Регистрируем контекст в первую очередь, до заполнения информации о файле
                    RegisterOpenContext(localFileContext);
                    // The same context object serves as both the file node and the file
                    // descriptor. Later callbacks such as Overwrite accept either one.
                    FileNode0 = localFileContext;
                    FileDesc = localFileContext;

                    // Создаем информацию о файле
                    var nowFileTime = (ulong)SafeToFileTimeUtc(DateTime.UtcNow);
                    // A zero FileAttributes value falls back to Normal. The requested
                    // AllocationSize is rounded by AlignToAllocationUnit. IndexNumber is the
                    // path's hash cast to ulong, so a negative hash such as -1 becomes
                    // 0xFFFFFFFFFFFFFFFF.
                    FileInfo = new FspFileInfo
                    {
                        FileAttributes = FileAttributes != 0 ? FileAttributes : (uint)System.IO.FileAttributes.Normal,
                        CreationTime = nowFileTime,
                        LastAccessTime = nowFileTime,
                        LastWriteTime = nowFileTime,
                        ChangeTime = nowFileTime,
                        FileSize = 0,
                        AllocationSize = AlignToAllocationUnit(AllocationSize),
                        IndexNumber = (ulong)FileName.GetHashCode(),
                        HardLinks = 1
                    };
                    // The info is passed by ref, so the context can change the values built just
                    // above before they reach WinFsp.
                    localFileContext.ApplyPendingMetadata(ref FileInfo);

                    // ЛОКАЛЬНОЕ ХРАНИЛИЩЕ: создаем буфер данных и метаданные в памяти
                    _localFileData[FileName] = new TempFileBuffer(0);

                    // Сохраняем метаданные в памяти (НЕ на сервере)
                    var tempFileGuid = GetTempFileGuid(FileName);
                    // The in-memory metadata repeats the attribute fallback used for FileInfo, so
                    // both views report the same attributes. Its FileId comes from GetTempFileGuid
                    // rather than from the server.
                    var localMetadata = new VirtualFileInfo
                    {
                        Name = System.IO.Path.GetFileName(FileName),
                        VirtualPath = FileName,
                        IsDirectory = false,
                        Size = 0,
                        FileId = tempFileGuid,
                        CreationTime = DateTime.UtcNow,
                        LastWriteTime = DateTime.UtcNow,
                        LastAccessTime = DateTime.UtcNow,
                        Attributes = FileAttributes != 0 ? (System.IO.FileAttributes)FileAttributes : System.IO.FileAttributes.Normal
                    };
                    // This overwrites any earlier metadata for the same path, just as the data
                    // buffer above was overwritten.
                    _localFileMetadata[FileName] = localMetadata;
                    
                    _logger.LogTrace("💾 Метаданные временного файла сохранены в памяти: {FileName} -> {Guid}", 
                        FileName, tempFileGuid);

                    // Runs only after the data buffer and the metadata for the new temp file are
                    // both stored.
                    TryArmCadQsaveOnTempCreate(FileName);

                    TryCancelCadDeferredUnlockOnOwnerLockCreate(FileName);

                    // Уведомляем Windows об изменении списка файлов в родительской папке
                    string? parentDir = System.IO.Path.GetDirectoryName(FileName);
                    // For a file at the drive root, such as "\a.tmp", the parent is "\" and the
                    // root gets the notification. A null or empty parent skips it.
                    if (!string.IsNullOrEmpty(parentDir))
                    {
                        try
                        {
                            // directoryListingChanged is set to true because a new entry appeared
                            // in the parent's listing, not just a change to the parent's own data.
                            NotifyOfChange(NotifyAction.Modified, parentDir, directoryListingChanged: true);
                            _logger.LogTrace("⚡ CreateEx: Родительская папка уведомлена о создании временного файла: {ParentDir}", 
                                parentDir);
                        }
                        catch (Exception ex)
                        {
                            // A failed notification is only logged. The file has already been
                            // created in memory, so the create still succeeds.
                            _logger.LogWarning(ex, "⚠️ CreateEx: Не удалось уведомить Explorer о изменении папки {ParentDir}", 
                                parentDir);
                        }
                    }

                    // КРИТИЧНО: Файл остается ТОЛЬКО в локальном хранилище VFS
                    // Это полностью исключает задержки, сетевые запросы и блокировки
                    _logger.LogDebug("✅ Временный файл создан локально [{Category}]: {FileName}", 
                        tempCategory, FileName);

                    // This branch never calls PerformCreate, so a temporary file makes no handler
                    // or server call during create.
                    return STATUS_SUCCESS;
                }

                // Обычная логика создания файла через PerformCreate
                int result = PerformCreate(FileName, isDirectory, FileAttributes, AllocationSize, out FileNode0, out FileDesc, out FileInfo);
                // The result is logged in hex, matching how NTSTATUS codes are usually written.
                _logger.LogInformation("🆕 CreateEx ЗАВЕРШЕН: '{FileName}' -> результат={Result:X}", FileName, result);

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ CreateEx: Ошибка создания {FileName}", FileName);
                // Every unexpected failure maps to the same status, whichever step threw.
                return STATUS_INVALID_PARAMETER;
            }
        }

        /// <summary>
        /// Opens an existing item along one of four paths: the root, an in-memory temporary file, a
        /// remote directory, or a remote file. A remote file with write-data access takes part in
        /// server locking. A remote file with read-data access may be pre-cached. Once the context
        /// is registered, a failure in the file-info or pre-cache steps is undone with Close. A
        /// lock failure clears only the out values.
        /// </summary>
        public override Int32 Open(
            String FileName,
            UInt32 CreateOptions,
            UInt32 GrantedAccess,
            out Object FileNode0,
            out Object FileDesc,
            out FspFileInfo FileInfo,
            out String NormalizedName)
        {
            try
            {
                // These values are assigned inside the try, and the outer catch assigns all four
                // again, so every return path leaves them defined.
                FileNode0 = null;
                FileDesc = null;
                FileInfo = default;
                NormalizedName = FileName;

                _logger.LogDebug("Open called for: {FileName}, CreateOptions: {CreateOptions}, GrantedAccess: {GrantedAccess}",
                    FileName, CreateOptions, GrantedAccess);

                // Специальная обработка для корневой директории
                if (FileName == "\\" || string.IsNullOrEmpty(FileName))
                {
                    _logger.LogDebug("Opening root directory");

                    var rootContext = new FileContext
                    {
                        FileName = "\\",
                        GrantedAccess = GrantedAccess,
                        CreateOptions = CreateOptions,
                        IsDirectory = true
                    };

                    RegisterOpenContext(rootContext);
                    FileNode0 = rootContext;
                    FileDesc = rootContext;

                    // Получаем информацию о корневой директории
                    int getInfoResult = GetFileInfo(rootContext, null, out FileInfo);
                    if (getInfoResult != STATUS_SUCCESS)
                    {
                        return getInfoResult;
                    }

                    return STATUS_SUCCESS;
                }

                // ==============================================================================
                // ⚡ ОПТИМИЗАЦИЯ: Временный файл обрабатывается локально
                // ==============================================================================
                if (TemporaryFileDetector.IsTemporaryFile(FileName))
                {
                    string tempCategory = TemporaryFileDetector.GetTemporaryFileCategory(FileName);
                    
                    _logger.LogDebug("⚡ Open для локального временного файла [{Category}]: {FileName}", 
                        tempCategory, FileName);

                    var localContext = new FileContext
                    {
                        FileName = FileName,
                        GrantedAccess = GrantedAccess,
                        CreateOptions = CreateOptions,
                        IsDirectory = false
                    };

                    RegisterOpenContext(localContext);
                    FileNode0 = localContext;
                    FileDesc = localContext;

                    // Temp files skip the handler lookup, locking and pre-caching. Their FileInfo
                    // comes only from GetFileInfo on the new context.
                    int getInfoResult = GetFileInfo(localContext, null, out FileInfo);
                    if (getInfoResult != STATUS_SUCCESS)
                    {
                        _logger.LogWarning("⚠️ Не удалось получить информацию о временном файле: {FileName}", FileName);
                        return getInfoResult;
                    }

                    _logger.LogDebug("✅ Локальный временный файл открыт [{Category}]: {FileName}", tempCategory, FileName);
                    return STATUS_SUCCESS;
                }

                // Получаем информацию о файле из кэша или репозитория
                VirtualFileInfo fileInfo;
                try
                {
                    // Task.Run(...).Result blocks this WinFsp thread until the async lookup
                    // finishes. Running the await on the thread pool means its continuation does
                    // not need this thread. A thrown exception arrives wrapped in an
                    // AggregateException and becomes STATUS_UNSUCCESSFUL.
                    fileInfo = Task.Run(async () =>
                    {
                        return await _fileSystemHandler.GetFileInfoAsync(FileName);
                    }).Result;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error getting file info for: {FileName}", FileName);
                    return STATUS_UNSUCCESSFUL;
                }

                // A null result is the handler's way of saying the path does not exist. This check
                // runs before any context is registered, so there is nothing to undo.
                if (fileInfo == null)
                {
                    _logger.LogWarning("File not found: {FileName}", FileName);
                    return STATUS_OBJECT_NAME_NOT_FOUND;
                }

                // Создаем контекст файла
                var context = new FileContext
                {
                    FileName = FileName,
                    GrantedAccess = GrantedAccess,
                    CreateOptions = CreateOptions
                };

                // The context is registered before locking is tried. A lock failure below only
                // clears the out values; the failure paths further down call Close as well.
                RegisterOpenContext(context);
                FileNode0 = context;
                FileDesc = context;

                // Файловый замок: резервируем серверную блокировку до возврата в Explorer.
                // Если файл уже занят другим пользователем, WinFsp получает отказ,
                // и Explorer видит, что файл занят.
                if (!fileInfo.IsDirectory && (GrantedAccess & 0x00000002U) != 0U)
                {
                    // The count is read before this handle increments it. A value of 0 therefore
                    // means this is the first write handle on the path.
                    int currentRefCount = GetWriteHandleRefCount(FileName);

                    if (_serverLocksByPath.TryGetValue(FileName, out var cachedEntry)
                        && cachedEntry.LockId != Guid.Empty)
                    {
                        // Example: a second write handle opened while the first holds lock L
                        // copies L into its own context, and no server call is made.
                        context.ServerLockId = cachedEntry.LockId;
                        _logger.LogDebug("🔒 Повторный/post-save write-хэндл, reuse LockId: {FileName}, LockId={LockId}, RefCount={RefCount}",
                            FileName, cachedEntry.LockId, currentRefCount);
                    }
                    else if (currentRefCount == 0)
                    {
                        var lockResult = Task.Run(async () =>
                        {
                            return await _fileSystemHandler.LockFileAsync(FileName);
                        }).Result;

                        // Any status other than the three handled here leaves the switch with no
                        // lock id, and the handle still opens.
                        switch (lockResult.Status)
                        {
                            case LockFileStatus.Conflict:
                                _logger.LogWarning("🔒 Файл уже заблокирован другим пользователем: {FileName}", FileName);
                                FileNode0 = null;
                                FileDesc = null;
                                return STATUS_SHARING_VIOLATION;

                            case LockFileStatus.TransientError:
                                _logger.LogWarning("⚠️ Не удалось заблокировать файл (сеть/сервер): {FileName}", FileName);
                                FileNode0 = null;
                                FileDesc = null;
                                return unchecked((int)0xC000023C); // STATUS_NETWORK_UNREACHABLE

                            case LockFileStatus.Success:
                                // A Success result with no LockId stores nothing, so the context's
                                // ServerLockId stays unset and the open still succeeds.
                                if (lockResult.LockId.HasValue)
                                {
                                    context.ServerLockId = lockResult.LockId.Value;
                                    // The id goes both to this context and to the per-path
                                    // registration, so later write handles on the path can find
                                    // it.
                                    RegisterServerLock(FileName, lockResult.LockId.Value);
                                    _logger.LogDebug("🔒 Файл заблокирован на сервере: {FileName}, LockId: {LockId}",
                                        FileName, lockResult.LockId.Value);
                                }
                                break;
                        }
                    }
                    else if (_serverLocksByPath.TryGetValue(FileName, out var existingEntry) && existingEntry.LockId == Guid.Empty)
                    {
                        // Запись в слоте есть, но lock ещё не взят — повторяем LockFileAsync
                        // (например после atomic save).
                        var retryLockResult = Task.Run(async () =>
                        {
                            return await _fileSystemHandler.LockFileAsync(FileName);
                        }).Result;

                        // The outcomes mirror the first lock attempt. The only differences are the
                        // log messages and that a success writes the id into the existing entry
                        // instead of registering a new one.
                        switch (retryLockResult.Status)
                        {
                            case LockFileStatus.Conflict:
                                _logger.LogWarning("🔒 Файл уже заблокирован другим пользователем (re-lock после save): {FileName}", FileName);
                                FileNode0 = null;
                                FileDesc = null;
                                return STATUS_SHARING_VIOLATION;

                            case LockFileStatus.TransientError:
                                _logger.LogWarning("⚠️ Re-lock после save не удался: {FileName}", FileName);
                                FileNode0 = null;
                                FileDesc = null;
                                return unchecked((int)0xC000023C); // STATUS_NETWORK_UNREACHABLE

                            case LockFileStatus.Success:
                                if (retryLockResult.LockId.HasValue)
                                {
                                    existingEntry.LockId = retryLockResult.LockId.Value;
                                    context.ServerLockId = retryLockResult.LockId.Value;
                                    _logger.LogDebug("🔒 Re-lock после atomic save: {FileName}, LockId={LockId}, RefCount={RefCount}",
                                        FileName, retryLockResult.LockId.Value, currentRefCount);
                                }
                                break;
                        }
                    }

                    // The flag and the increment are set together, on every write open that gets
                    // this far, whether or not a lock was taken. Each context that adds to the
                    // count is therefore marked as doing so.
                    context.ContributesToWriteRefCount = true;
                    IncrementWriteHandleRefCount(FileName);
                }

                // If the info call fails, Close gets the already-registered context, the same path
                // a normal handle close takes. The out values are then cleared and the failing
                // status is returned.
                int openInfoResult = GetFileInfo(context, null, out FileInfo);
                if (openInfoResult != STATUS_SUCCESS)
                {
                    Close(context, context);
                    FileNode0 = null;
                    FileDesc = null;
                    return openInfoResult;
                }

                // Pre-cache read buffer for files opened for reading
                if (!fileInfo.IsDirectory && (GrantedAccess & 0x00000001U) != 0U)
                {
                    // Учёт открытия файла для учёта рабочего времени
                    TryRecordVfsOpenForTimeTracking(FileName);

                    // КРИТИЧНО: Новые файлы размера 0 не нуждаются в pre-cache - данные будут записаны через Write
                    if (fileInfo.Size == 0)
                    {
                        _logger.LogDebug("⏭️ Pre-cache SKIP: {FileName} — файл 0 байт (только создан, данные будут записаны через Write)", 
                            FileName);
                    }
                    // Файлы больше LargeFileSizeThreshold в память не кэшируются
                    else if (fileInfo.Size > _fileSystemHandler.LargeFileSizeThreshold)
                    {
                        _logger.LogDebug("⏭️ Pre-cache SKIP: {FileName} — файл {Size} байт > LargeFileSizeThreshold ({Threshold})", 
                            FileName, fileInfo.Size, _fileSystemHandler.LargeFileSizeThreshold);
                    }
                    else
                    {
                        int readSize = (int)fileInfo.Size;
                        
                        _logger.LogDebug("🚀 Pre-caching read buffer for {FileName} (fileSize={FileSize}, readSize={ReadSize})",
                            FileName, fileInfo.Size, readSize);
                        
                        try
                        {
                            // Проверяем, закэширован ли файл уже
                            if (_readCache.TryGetValue(FileName, out var cachedData) && cachedData.Length == readSize)
                            {
                                _readCacheAccessTime[FileName] = DateTime.UtcNow; // Обновляем LRU таймер
                                _logger.LogDebug("⚡ Pre-cache SKIP: {FileName} already cached ({CachedSize} bytes, need {ReadSize})",
                                    FileName, cachedData.Length, readSize);
                            }
                            else
                            {
                                // Освобождаем место для нового файла, если необходимо
                                EnsureReadCacheCapacity(readSize);

                                // This blocks on the handler's read. Any failure reaches the catch
                                // blocks below, most often as an AggregateException.
                                byte[] initialData = _fileSystemHandler.ReadFileAsync(FileName, 0, readSize).Result;

                                // A null or empty result changes nothing in the cache, and the
                                // handle still opens.
                                if (initialData != null && initialData.Length > 0)
                                {
                                    // Атомарно добавляем в кеш с delta accounting — простая перезапись
                                    // через _readCache[FileName] = ... оставит _readCacheTotalSize
                                    // рассогласованным, если перед этим здесь лежал меньший / больший буфер.
                                    _readCache.AddOrUpdate(
                                        FileName,
                                        initialData,
                                        (_, oldData) =>
                                        {
                                            System.Threading.Interlocked.Add(ref _readCacheTotalSize, -oldData.Length);
                                            return initialData;
                                        });
                                    System.Threading.Interlocked.Add(ref _readCacheTotalSize, initialData.Length);
                                    _readCacheAccessTime[FileName] = DateTime.UtcNow; // Устанавливаем LRU таймер

                                    _logger.LogDebug("✅ Pre-cached {BytesCount} bytes for {FileName} (total cache: {TotalCacheMB:F1} MB)", 
                                        initialData.Length, FileName, System.Threading.Interlocked.Read(ref _readCacheTotalSize) / 1024.0 / 1024.0);
                                }
                            }
                        }
                        catch (System.AggregateException ex) when (ex.InnerException is FileNotFoundException)
                        {
                            _logger.LogWarning("⚠️ Файл не найден физически при pre-caching: {FileName} - возвращаем STATUS_OBJECT_NAME_NOT_FOUND", FileName);
                            InvalidateMetadataCache(FileName);
                            Close(context, context);
                            FileNode0 = null;
                            FileDesc = null;
                            return STATUS_OBJECT_NAME_NOT_FOUND;
                        }
                        catch (Exception ex) when (ex.InnerException is FileNotFoundException)
                        {
                            _logger.LogWarning("⚠️ Файл не найден физически при pre-caching: {FileName} - возвращаем STATUS_OBJECT_NAME_NOT_FOUND", FileName);
                            InvalidateMetadataCache(FileName);
                            Close(context, context);
                            FileNode0 = null;
                            FileDesc = null;
                            return STATUS_OBJECT_NAME_NOT_FOUND;
                        }
                        catch (FileNotFoundException)
                        {
                            _logger.LogWarning("⚠️ Файл не найден физически при pre-caching: {FileName} - возвращаем STATUS_OBJECT_NAME_NOT_FOUND", FileName);
                            InvalidateMetadataCache(FileName);
                            Close(context, context);
                            FileNode0 = null;
                            FileDesc = null;
                            return STATUS_OBJECT_NAME_NOT_FOUND;
                        }
                        catch (Exception ex)
                        {
                            // Any other pre-cache error is only logged, and the open still returns
                            // success without cached data.
                            _logger.LogWarning(ex, "⚠️ Failed to pre-cache read buffer for {FileName}", FileName);
                            // Continue without cached data - Read will handle loading
                        }
                    }
                }

                // Обновляем маппинг FileId -> Path
                if (fileInfo.FileId.HasValue)
                {
                    _fileIdToPath[fileInfo.FileId.Value] = FileName;
                }

                return STATUS_SUCCESS;
            }
            catch (Exception ex)
            {
                // Besides clearing the handle values, this catch sets NormalizedName to null
                // rather than to the incoming name.
                _logger.LogError(ex, "Failed to open file: {FileName}", FileName);
                FileNode0 = null;
                FileDesc = null;
                FileInfo = default;
                NormalizedName = null;
                return STATUS_UNSUCCESSFUL;
            }
        }

        /// <summary>
        /// Truncates an open file to zero length. Temporary files are handled in memory only. Other
        /// files have their write buffer dropped, are written empty on the server, and are removed
        /// from the read cache and the metadata cache. Any exception is mapped through
        /// MapExceptionToNtStatus.
        /// </summary>
        public override Int32 Overwrite(
            Object FileNode0,
            Object FileDesc,
            UInt32 FileAttributes,
            Boolean ReplaceFileAttributes,
            UInt64 AllocationSize,
            out FspFileInfo FileInfo)
        {
            // FileNode0 is used first and FileDesc only when FileNode0 is null. Since Open and
            // CreateEx store the same context in both, either one gives the same object.
            var context = (FileContext)FileNode0 ?? (FileContext)FileDesc;
            _logger.LogInformation("🔄 Overwrite: {FileName}, Attributes={Attributes}, Replace={Replace}, AllocSize={AllocSize}",
                context?.FileName ?? "unknown", FileAttributes, ReplaceFileAttributes, AllocationSize);

            try
            {
                if (context == null)
                {
                    _logger.LogWarning("⚠️ Overwrite: Контекст файла null");
                    FileInfo = default;
                    return STATUS_INVALID_PARAMETER;
                }

                // ==============================================================================
                // ЛОКАЛЬНЫЕ ВРЕМЕННЫЕ ФАЙЛЫ: Очищаем локальные данные БЕЗ сервера
                // ==============================================================================
                if (TemporaryFileDetector.IsTemporaryFile(context.FileName))
                {
                    _logger.LogDebug("📋 Overwrite: Временный файл {FileName} - очистка in-memory данных", context.FileName);

                    // Очищаем локальные данные
                    _localFileData.TryRemove(context.FileName, out _);

                    // Обновляем локальные метаданные
                    if (_localFileMetadata.TryGetValue(context.FileName, out var localMetadata))
                    {
                        localMetadata.Size = 0;
                        localMetadata.LastWriteTime = DateTime.UtcNow;
                        if (ReplaceFileAttributes)
                        {
                            localMetadata.Attributes = (System.IO.FileAttributes)FileAttributes;
                        }
                        else
                        {
                            localMetadata.Attributes |= (System.IO.FileAttributes)FileAttributes;
                        }
                    }
                    else
                    {
                        // When no metadata exists, a new entry is built with the incoming
                        // attributes and no FileId. Unlike CreateEx, a zero attribute value is not
                        // replaced with Normal.
                        localMetadata = new VirtualFileInfo
                        {
                            Name = System.IO.Path.GetFileName(context.FileName),
                            VirtualPath = context.FileName,
                            Size = 0,
                            Attributes = (System.IO.FileAttributes)FileAttributes,
                            CreationTime = DateTime.UtcNow,
                            LastWriteTime = DateTime.UtcNow,
                            LastAccessTime = DateTime.UtcNow,
                            IsDirectory = false
                        };
                        _localFileMetadata[context.FileName] = localMetadata;
                    }

                    // The temp path returns the snapshot as built. It does not apply the attribute
                    // merge, AllocationSize alignment or FileSize reset done on the server path
                    // below.
                    FileInfo = BuildFileInfoSnapshot(context, context.FileName);
                    _logger.LogInformation("✅ Overwrite (temp): {FileName} успешно", context.FileName);
                    return STATUS_SUCCESS;
                }

                // КРИТИЧНО: Перезапись усекает файл: буферизованные данные отбрасываются без отправки,
                // а сервер сразу получает пустой файл (truncate отключает in-place seed старым
                // содержимым), чтобы старые данные не читались и не оставались хвостом за новыми
                if (_writeBuffers.TryRemove(context.FileName, out var writeBuffer))
                {
                    _logger.LogDebug("⚡ Overwrite: Сброс буфера записи для {FileName}, размер={Size} байт",
                        context.FileName, writeBuffer.Data.Length);
                }
                _fileSystemHandler.MarkTruncate(context.FileName);
                // .Wait() blocks until the server has the empty file. If the write fails, the
                // exception reaches the catch block, and the read and metadata caches are left as
                // they were.
                _fileSystemHandler.WriteFileAsync(context.FileName, Array.Empty<byte>(), 0).Wait();

                // КРИТИЧНО: Очищаем кэш чтения, т.к. файл перезаписывается
                RemoveFromReadCache(context.FileName);
                _logger.LogDebug("Overwrite: Очищен кэш чтения для {FileName}", context.FileName);

                // Инвалидируем наш метаданный кэш, но НЕ пытаемся менять атрибуты через WinFSP
                InvalidateMetadataCache(context.FileName);
                
                // КРИТИЧНО: Возвращаем информацию о файле используя тот же путь, на котором открыт хендл
                FileInfo = BuildFileInfoSnapshot(context, context.FileName);
                
                // Обновляем атрибуты в возвращаемой структуре (МГНОВЕННО, без вызовов WinFSP)
                if (ReplaceFileAttributes)
                {
                    FileInfo.FileAttributes = FileAttributes;
                }
                else
                {
                    // Without ReplaceFileAttributes the incoming bits are ORed in. Example: a
                    // snapshot with ReadOnly (0x1) and an incoming Archive (0x20) give 0x21.
                    FileInfo.FileAttributes |= FileAttributes;
                }
                
                // Выравниваем AllocationSize и сбрасываем размер файла
                FileInfo.AllocationSize = AlignToAllocationUnit(AllocationSize);
                // FileSize is forced to 0 whatever the snapshot reported, because the server file
                // was just written empty.
                FileInfo.FileSize = 0;
                
                _logger.LogInformation("✅ Overwrite: {FileName} успешно, AllocSize={AllocSize}",
                    context.FileName, FileInfo.AllocationSize);
                return STATUS_SUCCESS;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Overwrite: Ошибка для {FileName}", context?.FileName ?? "unknown");
                FileInfo = default;
                // Unlike CreateEx and Open, this callback turns the exception into a status
                // through MapExceptionToNtStatus instead of using one fixed code.
                return MapExceptionToNtStatus(ex);
            }
        }
        
        /// <summary>
        /// Overwrite with extended attributes. The EA buffer is only checked for logging and is
        /// never applied, and the work is forwarded to Overwrite with the same arguments. The
        /// caller's process id and name are looked up before the try, so a failure there is not
        /// caught here.
        /// </summary>
        public override Int32 OverwriteEx(
            Object FileNode0,
            Object FileDesc,
            UInt32 FileAttributes,
            Boolean ReplaceFileAttributes,
            UInt64 AllocationSize,
            IntPtr Ea,
            UInt32 EaLength,
            out FspFileInfo FileInfo)
        {
            // КРИТИЧНО: Получаем информацию о процессе, который вызывает OverwriteEx
            int processId = GetOperationProcessId();
            string processName = GetProcessNameById(processId);
            
            // Получаем путь файла
            var context = FileNode0 as FileContext ?? FileDesc as FileContext;
            // The "as" casts give null instead of throwing when neither object is a FileContext,
            // so the log below always has a path string.
            string filePath = context?.FileName ?? "UNKNOWN";
            
            _logger.LogDebug("🔄+ OverwriteEx ВЫЗВАН: Path='{Path}', EA Length={EaLength} из процесса {Process} (PID: {PID})", 
                filePath, EaLength, processName, processId);
            
            try
            {
                // OverwriteEx вызывается при перезаписи файла с расширенными атрибутами (EA)
                
                // Debug: проверка EA
                if (Ea != IntPtr.Zero && EaLength > 0)
                {
                    _logger.LogDebug("🔄+ OverwriteEx: EA данные присутствуют, размер={Size} байт", EaLength);
                }
                
                // Делегируем на стандартный Overwrite
                int result = Overwrite(FileNode0, FileDesc, FileAttributes, ReplaceFileAttributes, AllocationSize, out FileInfo);
                
                _logger.LogDebug("✅ OverwriteEx: Делегирован к Overwrite, результат={Result} ({ResultName})", 
                    result, GetNtStatusName(result));
                
                // Overwrite's status is passed through unchanged. This catch only sees exceptions
                // that escape Overwrite's own handler.
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "💥 OverwriteEx ОШИБКА для '{Path}': {Message}", filePath, ex.Message);
                FileInfo = default;
                return STATUS_UNSUCCESSFUL;
            }
        }
    }
}
