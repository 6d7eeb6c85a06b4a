using System.Security.Principal;
using System.Security.AccessControl;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Memory;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using Fsp;
using Fsp.Interop;

namespace BrameLor.Wpf.Services.VFS
{
    /// <summary>
    /// 🎯 WinFSP операции - ГИБРИДНАЯ система (метрики + логирование)
    /// </summary>
    internal partial class VFSOperations : FileSystemBase, IDisposable
    {
        #region Fields/Props

        private static string GetProcessNameById(int processId)
        {
            try
            {
                // Ids of zero or below never name a real process here, so they are not looked up.
                if (processId <= 0)
                    return "UNKNOWN";

                // GetProcessById throws when the process has already exited; the catch below turns
                // that into "UNKNOWN".
                return System.Diagnostics.Process.GetProcessById(processId)?.ProcessName ?? "UNKNOWN";
            }
            catch
            {
                return "UNKNOWN";
            }
        }

        private static string GetNtStatusName(int statusCode)
        {
            return statusCode switch
            {
                STATUS_SUCCESS => "STATUS_SUCCESS",
                STATUS_ACCESS_DENIED => "STATUS_ACCESS_DENIED",
                STATUS_OBJECT_NAME_NOT_FOUND => "STATUS_OBJECT_NAME_NOT_FOUND",
                STATUS_OBJECT_PATH_NOT_FOUND => "STATUS_OBJECT_PATH_NOT_FOUND",
                STATUS_OBJECT_NAME_INVALID => "STATUS_OBJECT_NAME_INVALID",
                STATUS_OBJECT_NAME_COLLISION => "STATUS_OBJECT_NAME_COLLISION",
                STATUS_INVALID_DEVICE_REQUEST => "STATUS_INVALID_DEVICE_REQUEST",
                STATUS_INVALID_PARAMETER => "STATUS_INVALID_PARAMETER",
                STATUS_SHARING_VIOLATION => "STATUS_SHARING_VIOLATION",
                STATUS_END_OF_FILE => "STATUS_END_OF_FILE",
                -1073741491 => "STATUS_DIRECTORY_NOT_EMPTY",  // 0xC000014D
                STATUS_FILE_IS_A_DIRECTORY => "STATUS_FILE_IS_A_DIRECTORY",
                STATUS_NOT_A_DIRECTORY => "STATUS_NOT_A_DIRECTORY",
                STATUS_UNSUCCESSFUL => "STATUS_UNSUCCESSFUL",
                STATUS_UNEXPECTED_IO_ERROR => "STATUS_UNEXPECTED_IO_ERROR",
                STATUS_FILE_TOO_LARGE => "STATUS_FILE_TOO_LARGE",
                STATUS_DISK_FULL => "STATUS_DISK_FULL",
                _ => $"STATUS_UNKNOWN(0x{statusCode:X8})"
            };
        }

        private bool IsOverUploadLimit(long sizeBytes)
        {
            var limit = _fileSystemHandler.MaxUploadFileSizeBytes;
            // A limit of zero or less means no limit, so every size passes.
            return limit > 0 && sizeBytes > limit;
        }

        /// <summary>
        /// Раскрывает AggregateException (из .Result / .GetResult()) до первого не-агрегатного исключения.
        /// Без этого VfsStorageLimitException прячется внутрь AggregateException и срабатывает
        /// generic catch → STATUS_UNEXPECTED_IO_ERROR → DeviceError.
        /// </summary>
        private static Exception UnwrapAggregated(Exception ex)
        {
            if (ex is AggregateException agg)
            {
                // Flatten pulls nested AggregateExceptions up to one level, so a limit exception
                // wrapped twice by chained .Result calls still reaches the typed case in
                // MapExceptionToNtStatus.
                var flat = agg.Flatten();
                // An empty aggregate has no inner exception; in that case the aggregate itself is
                // returned and maps to STATUS_UNEXPECTED_IO_ERROR.
                if (flat.InnerException != null)
                    return flat.InnerException;
            }
            return ex;
        }

        /// <summary>
        /// Преобразует .NET исключение в максимально корректный NTSTATUS код для WinFSP.
        /// VfsStorageLimitException — типизированный путь (409/507/403 →
        /// STATUS_DISK_FULL / STATUS_FILE_TOO_LARGE / STATUS_ACCESS_DENIED).
        /// </summary>
        private static int MapExceptionToNtStatus(Exception ex)
        {
            // Unwrapping must come first: without it, a VfsStorageLimitException thrown through
            // .Result arrives as an AggregateException and falls to the default case.
            var unwrapped = UnwrapAggregated(ex);
            switch (unwrapped)
            {
                // The typed limit exception must be checked before the general cases so that it
                // keeps its own status instead of a generic one.
                case VfsStorageLimitException limit:
                    return limit.ToNtStatus();

                case UnauthorizedAccessException:
                    return STATUS_ACCESS_DENIED;

                // FileNotFoundException and DirectoryNotFoundException derive from IOException, so
                // these cases must stay above the IOException case or they would never match.
                case FileNotFoundException:
                    return STATUS_OBJECT_NAME_NOT_FOUND;

                case DirectoryNotFoundException:
                    return STATUS_OBJECT_PATH_NOT_FOUND;

                // Any other IOException, including those from the delete and create paths, becomes
                // STATUS_UNSUCCESSFUL.
                case IOException:
                    return STATUS_UNSUCCESSFUL;

                case ArgumentException:
                    return STATUS_INVALID_PARAMETER;

                // Only an HTTP 413 (request entity too large) becomes STATUS_FILE_TOO_LARGE; other
                // HTTP failures fall to the default case unless they carry 507.
                case HttpRequestException httpEx when httpEx.StatusCode == System.Net.HttpStatusCode.RequestEntityTooLarge:
                    return STATUS_FILE_TOO_LARGE;

                // 507 has no named member in this comparison, so the nullable status is cast to
                // int; a request exception with no status code never matches here.
                case HttpRequestException httpEx when (int?)httpEx.StatusCode == 507:
                    return STATUS_DISK_FULL;

                default:
                    return STATUS_UNEXPECTED_IO_ERROR;
            }
        }

        #endregion

        #region WinFSP Operation Methods

        // 🔥 КЛАССИЧЕСКИЙ WinFSP: метод создания файла/папки с регистрацией в контексте
        // Выполняет реальное API-создание перед возвратом контекста WinFSP
        private int PerformCreate(string fileName, bool isDirectory, uint fileAttributes, ulong allocationSize,
            out object fileNode, out object fileDesc, out Fsp.Interop.FileInfo fileInfo)
        {
            // Создаем и регистрируем контекст сразу - он будет нужен даже если API медленное
            var context = new FileContext
            {
                FileName = fileName,
                IsDirectory = isDirectory
            };
            // The context is registered before the server call, so it stays registered even when
            // creation fails and this method returns an error.
            RegisterOpenContext(context);
            fileNode = context;
            fileDesc = context;

            // Подготавливаем возвращаемую информацию о созданном файле/папке
            var createdInfo = new Fsp.Interop.FileInfo
            {
                FileAttributes = isDirectory
                    ? (uint)System.IO.FileAttributes.Directory
                    : (fileAttributes != 0 ? fileAttributes : (uint)System.IO.FileAttributes.Normal),
                CreationTime = (ulong)SafeToFileTimeUtc(DateTime.UtcNow),
                LastAccessTime = (ulong)SafeToFileTimeUtc(DateTime.UtcNow),
                LastWriteTime = (ulong)SafeToFileTimeUtc(DateTime.UtcNow),
                ChangeTime = (ulong)SafeToFileTimeUtc(DateTime.UtcNow),
                FileSize = isDirectory ? 0 : allocationSize,
                // Используем AlignToAllocationUnit для корректного выравнивания AllocationSize
                AllocationSize = isDirectory ? AlignToAllocationUnit(0) : AlignToAllocationUnit(allocationSize)
            };

            // Применяем отложенные метаданные контекста
            context.ApplyPendingMetadata(ref createdInfo);
            // The out values are set before the try block, so they hold the optimistic metadata
            // even when this method returns an error status.
            fileInfo = createdInfo;

            try
            {
                _logger.LogDebug("🔧 PerformCreate: Запуск API создания {Type}: {Path}",
                    isDirectory ? "директория" : "файл", fileName);

                // Используем .GetResult() для синхронного ожидания результата API
                object? createdItem;

                if (isDirectory)
                {
                    // Для папок создаем асинхронно и ждем результата
                    createdItem = _fileSystemHandler.CreateDirectoryAsync(fileName).GetAwaiter().GetResult();
                }
                else
                {
                    // Для файлов передаем флаги атрибутов
                    var attr = (System.IO.FileAttributes)(fileAttributes != 0 ? fileAttributes : (uint)System.IO.FileAttributes.Normal);
                    createdItem = _fileSystemHandler.CreateFileAsync(fileName, attr).GetAwaiter().GetResult();
                }

                if (createdItem == null)
                {
                    _logger.LogWarning("⚠️ PerformCreate: API вернул null при создании {Path}", fileName);
                    // A null result from the handler counts as a failure even though no exception
                    // was thrown.
                    return STATUS_UNSUCCESSFUL;
                }

                _logger.LogInformation("✅ PerformCreate: {Type} {Path} успешно создан через API",
                    isDirectory ? "Папка" : "Файл", fileName);

                // Уведомляем Windows об изменении
                try
                {
                    // A notification failure is logged and swallowed, so the create still reports
                    // STATUS_SUCCESS.
                    NotifyOfChange(NotifyAction.Add, fileName);
                    
                    // Также уведомляем об изменении родительской папки
                    string parentPath = Path.GetDirectoryName(fileName);
                    // A path at the drive root yields the root or an empty parent; only a
                    // non-empty parent gets a listing-changed notification.
                    if (!string.IsNullOrEmpty(parentPath))
                    {
                        NotifyOfChange(NotifyAction.Modified, parentPath, directoryListingChanged: true);
                    }
                }
                catch (Exception notifyEx)
                {
                    _logger.LogWarning(notifyEx, "⚠️ PerformCreate: Ошибка отправки уведомлений для {Path}", fileName);
                    // Не считаем ошибкой - операция завершена успешно
                }

                return STATUS_SUCCESS;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ PerformCreate: Исключение при создании {Path}", fileName);
                // Every exception is reported as STATUS_UNSUCCESSFUL here; MapExceptionToNtStatus
                // is not applied, so limit errors lose their specific status.
                return STATUS_UNSUCCESSFUL;
            }
        }

        /// <summary>
        /// Выполняет реальное удаление элемента (файл или папку) через API
        /// Проверяет наличие пути на сервере перед удалением
        /// </summary>
        private async Task DeleteItemAsync(string path)
        {
            _logger.LogDebug("🔄 DeleteItemAsync: Отправка запроса удаления {Path}", path);

            // 🎯 КРИТИЧНО: Проверяем, существует ли путь перед удалением
            var fileInfo = await _fileSystemHandler.GetFileInfoAsync(path);
            if (fileInfo == null)
            {
                _logger.LogWarning("❌ DeleteItemAsync: Файл не найден на сервере: {Path}", path);
                // This throws FileNotFoundException, which MapExceptionToNtStatus maps to
                // STATUS_OBJECT_NAME_NOT_FOUND.
                throw new FileNotFoundException($"Файл или папка не найдены на сервере: {path}");
            }

            // The type is captured before deletion because the item can no longer be queried
            // afterwards; it is used only in the log line.
            bool isDirectory = fileInfo.IsDirectory;

            // Выполняем удаление через API
            bool deleted = await _fileSystemHandler.DeleteAsync(path, true);
            
            if (deleted)
            {
                _logger.LogInformation("✅ DeleteItemAsync: {Path} удален через API (тип: {ItemType})",
                    path, isDirectory ? "папка" : "файл");
                
                // Уведомляем Windows об удалении
                NotifyOfChange(NotifyAction.Remove, path);
                
                // Также уведомляем об изменении родительской папки
                var parentPath = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(parentPath))
                {
                    NotifyOfChange(NotifyAction.Modified, parentPath, directoryListingChanged: true);
                }
            }
            else
            {
                _logger.LogWarning("⚠️ DeleteItemAsync: Не удалось удалить {Path} - API вернул false (нет прав или отказ сервера)", path);
                // A false result becomes InvalidOperationException, which MapExceptionToNtStatus
                // maps to STATUS_UNEXPECTED_IO_ERROR.
                throw new InvalidOperationException($"Не удалось удалить {path}: API вернул отказ (возможно, недостаточно прав)");
            }
        }

        /// <summary>
        /// Строит метаданные файла для WinFSP
        /// Использует локальные метаданные и ожидание через Task.Run для предотвращения deadlock
        /// </summary>
        private Fsp.Interop.FileInfo BuildFileInfoSnapshot(FileContext context, string path)
        {
            try
            {
                // An empty path falls back to the context's name, and to the root when there is no
                // context.
                if (string.IsNullOrWhiteSpace(path))
                    path = context?.FileName ?? "\\";

                // Для корневой директории возвращаем атрибуты без API вызова
                if (path == "\\")
                {
                    var rootTime = SafeToFileTimeUtc(DateTime.UtcNow);
                    var rootInfo = new Fsp.Interop.FileInfo
                    {
                        FileAttributes = (uint)System.IO.FileAttributes.Directory,
                        FileSize = 0,
                        AllocationSize = AlignToAllocationUnit(0),  // Корректное выравнивание
                        CreationTime = (ulong)rootTime,
                        LastAccessTime = (ulong)rootTime,
                        LastWriteTime = (ulong)rootTime,
                        ChangeTime = (ulong)rootTime,
                        IndexNumber = 1,
                        HardLinks = 1
                    };
                    context?.ApplyPendingMetadata(ref rootInfo);
                    return rootInfo;
                }

                // Для временных/служебных файлов возвращаем атрибуты из локальных метаданных
                if (TemporaryFileDetector.IsTemporaryFile(path))
                {
                    var tempCategory = TemporaryFileDetector.GetTemporaryFileCategory(path);
                    _logger.LogTrace("⚡ BuildFileInfoSnapshot для временного файла [{Category}]: {Path}",
                        tempCategory, path);

                    // A temporary file missing from local metadata is logged and then looked up on
                    // the server like any other path.
                    if (_localFileMetadata.TryGetValue(path, out var localInfo))
                    {
                        _logger.LogTrace("✅ Метаданные временного файла получены из памяти: {Path}, size={Size}",
                            path, localInfo.Size);

                        var tempLocalInfo = new Fsp.Interop.FileInfo
                        {
                            FileAttributes = (uint)localInfo.Attributes,
                            FileSize = (ulong)localInfo.Size,
                            AllocationSize = AlignToAllocationUnit((ulong)localInfo.Size),
                            CreationTime = (ulong)SafeToFileTimeUtc(localInfo.CreationTime),
                            LastAccessTime = (ulong)SafeToFileTimeUtc(localInfo.LastAccessTime),
                            LastWriteTime = (ulong)SafeToFileTimeUtc(localInfo.LastWriteTime),
                            ChangeTime = (ulong)SafeToFileTimeUtc(localInfo.LastWriteTime),
                            IndexNumber = (ulong)path.GetHashCode(),
                            HardLinks = 1
                        };
                        context?.ApplyPendingMetadata(ref tempLocalInfo);
                        return tempLocalInfo;
                    }

                    _logger.LogWarning("⚠️ BuildFileInfoSnapshot: Временный файл не найден в памяти: {Path} [{Category}]",
                        path, tempCategory);
                }

                // Пытаемся получить информацию о файле
                // Используем Task.Run чтобы разделить контекст и избежать deadlock
                var fileInfo = Task.Run(async () =>
                    await _fileSystemHandler.GetFileInfoAsync(path)
                ).Result;

                if (fileInfo != null)
                {
                    // Файл или папка найдена на сервере
                    var serverInfo = new Fsp.Interop.FileInfo
                    {
                        FileAttributes = (uint)fileInfo.Attributes,
                        FileSize = (ulong)fileInfo.Size,
                        AllocationSize = AlignToAllocationUnit((ulong)fileInfo.Size),  // Выравнивание по 32 KB
                        CreationTime = (ulong)SafeToFileTimeUtc(fileInfo.CreationTime),
                        LastAccessTime = (ulong)SafeToFileTimeUtc(fileInfo.LastAccessTime),
                        LastWriteTime = (ulong)SafeToFileTimeUtc(fileInfo.LastWriteTime),
                        ChangeTime = (ulong)SafeToFileTimeUtc(fileInfo.LastWriteTime),
                        IndexNumber = (ulong)fileInfo.GetHashCode(),
                        HardLinks = 1
                    };
                    context?.ApplyPendingMetadata(ref serverInfo);
                    return serverInfo;
                }
                else
                {
                    // Файл не найден на сервере - возвращаем пустые метаданные
                    var notFoundTime = SafeToFileTimeUtc(DateTime.UtcNow);
                    
                    var notFoundInfo = new Fsp.Interop.FileInfo
                    {
                        FileAttributes = context?.IsDirectory == true ? (uint)System.IO.FileAttributes.Directory : (uint)System.IO.FileAttributes.Normal,
                        FileSize = 0,
                        AllocationSize = AlignToAllocationUnit(0),  // Выравнивание для пустых файлов
                        CreationTime = (ulong)notFoundTime,
                        LastAccessTime = (ulong)notFoundTime,
                        LastWriteTime = (ulong)notFoundTime,
                        ChangeTime = (ulong)notFoundTime,
                        IndexNumber = (ulong)(path.GetHashCode() & 0x7FFFFFFF),
                        HardLinks = 1
                    };
                    context?.ApplyPendingMetadata(ref notFoundInfo);
                    return notFoundInfo;
                }
            }
            catch (Exception ex)
            {
                // Every failure, including timeouts from .Result, yields a normal empty file
                // rather than an error status.
                _logger.LogWarning(ex, "⚠️ BuildFileInfoSnapshot: Ошибка построения метаданных для {Path}", path);

                // Возвращаем минимальные метаданные при ошибке
                var errorTime = SafeToFileTimeUtc(DateTime.UtcNow);
                var errorInfo = new Fsp.Interop.FileInfo
                {
                    FileAttributes = (uint)System.IO.FileAttributes.Normal,
                    FileSize = 0,
                    AllocationSize = AlignToAllocationUnit(0),
                    CreationTime = (ulong)errorTime,
                    LastAccessTime = (ulong)errorTime,
                    LastWriteTime = (ulong)errorTime,
                    ChangeTime = (ulong)errorTime,
                    IndexNumber = (ulong)(path.GetHashCode() & 0x7FFFFFFF),
                    HardLinks = 1
                };
                context?.ApplyPendingMetadata(ref errorInfo);
                return errorInfo;
            }
        }

        /// <summary>
        /// Выравнивает размер под кластер NTFS (32 KB).
        /// Windows проверяет выравнивание AllocationSize - должно быть кратно 4096 (медленное предупреждение)
        /// Используем 32 KB для максимальной скорости.
        /// </summary>
        private ulong AlignToAllocationUnit(ulong size)
        {
            // Выравнивание AllocationSize по размеру кластера (32768 байт = 32 KB)
            // Windows проверяет: должно быть кратно 4096, иначе "Windows keeps checking"
            // 32 KB быстрее, особенно для больших файлов (меньше операций дефрагментации)
            const ulong ClusterSize = ALLOCATION_UNIT;  // 32 KB

            // ClusterSize is a positive constant, so this branch never runs; it only guards the
            // division below if the constant is ever set to zero.
            if (ClusterSize <= 0)
                return size;

            // Rounds up to the next multiple of 32768: size 1 gives 32768, size 32768 stays 32768,
            // size 32769 gives 65536, and size 0 stays 0.
            return ((size + ClusterSize - 1) / ClusterSize) * ClusterSize;
        }

        /// <summary>
        /// КРИТИЧНО для MS Word и других редакторов:
        /// Проверяет буфер записи и корректирует FileSize, если есть несохранённые данные,
        /// которые выходят за пределы серверного размера файла.
        /// </summary>
        private void AdjustFileSizeForWriteBuffer(string? fileName, ref Fsp.Interop.FileInfo fileInfo)
        {
            // The write buffer can extend a file past its server size, for example a buffer at
            // offset 1000 holding 500 bytes gives FileSize 1500, with AllocationSize rounded up to
            // 32768.
            if (_writeBuffers.TryGetValue(fileName, out var buffer))
            {
                // ✅ ИСПОЛЬЗУЕМ ActualDataLength вместо Data.Length для сброса
                if (buffer.ActualDataLength > 0)
                {
                    // Only ActualDataLength counts, because the buffer array may be larger than
                    // the data written into it.
                    var bufferedEnd = (ulong)(buffer.Offset + buffer.ActualDataLength);

                    // Если буферизованные данные выходят за пределы серверного размера,
                    // используем bufferedEnd как новый FileSize
                    if (bufferedEnd > fileInfo.FileSize)
                    {
                        _logger.LogDebug("📐 AdjustFileSizeForWriteBuffer: {FileName}, серверный размер={ServerSize:N0}, " +
                                       "буферизованный конец={BufferedEnd:N0} -> новый FileSize={NewSize:N0}",
                            fileName, fileInfo.FileSize, bufferedEnd, bufferedEnd);

                        fileInfo.FileSize = bufferedEnd;
                        fileInfo.AllocationSize = AlignToAllocationUnit(fileInfo.FileSize);
                    }
                }
            }
        }

        /// <summary>
        /// Для Microsoft Word:
        /// Уведомляет Windows Shell об изменении файла/папки для обновления Explorer
        /// </summary>
        private void NotifyOfChange(NotifyAction action, string fileName, bool directoryListingChanged = false)
        {
            // Notifications sent before the host exists are dropped with a warning rather than
            // queued.
            if (_Host == null)
            {
                _logger.LogWarning("NotifyOfChange: Host is not initialized, cannot send notification for {FileName}", fileName);
                return;
            }

            try
            {
                _logger.LogTrace("🔔 NotifyOfChange: Action={Action}, Path='{FileName}', listingChanged={Listing}",
                    action, fileName, directoryListingChanged);

                // Создаем NotifyInfo структуру
                NotifyInfo[] notifyData = new NotifyInfo[1];
                notifyData[0].FileName = fileName;
                notifyData[0].Action = action;
                notifyData[0].Filter = ResolveNotifyFilter(action, directoryListingChanged);

                // Отправляем notification через WinFSP Host (требуется NotifyBegin/NotifyEnd)
                int beginResult = _Host.NotifyBegin(500);
                _logger.LogTrace("🔔 NotifyOfChange: NotifyBegin returned {Result}", beginResult);

                // Notify and NotifyEnd run only after a successful NotifyBegin; NotifyBegin waits
                // up to 500 ms.
                if (beginResult == 0)
                {
                    int notifyResult = _Host.Notify(notifyData);
                    _logger.LogTrace("🔔 NotifyOfChange: Notify returned {Result}", notifyResult);
                    // NotifyEnd is skipped if Notify throws, because it is not in a finally block.
                    _Host.NotifyEnd();
                    _logger.LogTrace("🔔 NotifyOfChange: NotifyEnd completed");
                }
                else
                {
                    _logger.LogWarning("🔔 NotifyOfChange: NotifyBegin failed with {Result}", beginResult);
                }
            }
            catch (Exception ex)
            {
                // Silent failure - notifications не должны прерывать основной поток
                _logger.LogWarning(ex, "⚠️ Не удалось уведомить об изменении: Action={Action}, Path={FileName}", action, fileName);
            }
        }

        /// <summary>
        /// Выбор FILTER по типу действия.
        /// Для всех действий, кроме Modified, — FILE_NAME.
        /// Для Modified — ATTRIBUTES | SIZE | LAST_WRITE;
        /// directoryListingChanged дополнительно добавляет FILE_NAME.
        /// </summary>
        internal static NotifyFilter ResolveNotifyFilter(NotifyAction action, bool directoryListingChanged)
        {
            // Add and Remove report name changes only; Modified reports attributes, size and
            // last-write time, and adds name changes only when the listing changed.
            if (action != NotifyAction.Modified)
                return NotifyFilter.FileName;

            var filter = NotifyFilter.Attributes
                       | NotifyFilter.Size
                       | NotifyFilter.LastWrite;
            if (directoryListingChanged)
                filter |= NotifyFilter.FileName;
            return filter;
        }

        /// <summary>
        /// Получение метаданных корневого каталога
        /// Root directory всегда доступна без обращения к серверу
        /// Использует кэширование для снижения нагрузки
        /// Note: Атрибуты НЕ включают FILE_ATTRIBUTE_DEVICE (0x40) - это устройства, не папки
        /// </summary>
        private Fsp.Interop.FileInfo GetRootDirectoryInfo()
        {
            // Проверяем кэш корневого каталога
            if (_rootDirectoryCache.HasValue &&
                (DateTime.UtcNow - _rootDirectoryCache.Value.CachedTime) < ROOT_CACHE_TTL)
            {
                _logger.LogTrace("⚡ Root Directory Cache HIT");
                return _rootDirectoryCache.Value.Info;
            }

            // Создаем новые метаданные для корневого каталога
            var rootInfo = new Fsp.Interop.FileInfo
            {
                FileAttributes = (uint)System.IO.FileAttributes.Directory,
                FileSize = 0,
                AllocationSize = 0,
                CreationTime = (ulong)DateTime.UtcNow.ToFileTimeUtc(),
                LastAccessTime = (ulong)DateTime.UtcNow.ToFileTimeUtc(),
                LastWriteTime = (ulong)DateTime.UtcNow.ToFileTimeUtc(),
                ChangeTime = (ulong)DateTime.UtcNow.ToFileTimeUtc(),
                IndexNumber = 1,
                HardLinks = 1
            };

            // Кэшируем результат
            _rootDirectoryCache = (rootInfo, DateTime.UtcNow);
            _logger.LogTrace("💾 Root Directory Cache UPDATED");

            return rootInfo;
        }

        /// <summary>
        /// Очищает кэш метаданных для конкретного файла или папки
        /// </summary>
        public void InvalidateMetadataCache(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return;

            // Очищаем кэш в хэндлере
            _fileSystemHandler.InvalidateMetadataCache(fileName);

            // Очищаем очень быстрый L0 кэш
            _l0MetadataCache.TryRemove(fileName, out _);

            // Очищаем кэш безопасности (ключи с суффиксами |true и |false)
            var keyPath = $"{fileName}|true";
            var keyDir = $"{fileName}|false";
            _securityCache.TryRemove(keyPath, out _);
            _securityCache.TryRemove(keyDir, out _);

            // Если это корень, очищаем кэш корневого каталога
            if (fileName == "\\" || fileName == "/")
            {
                _rootDirectoryCache = null;
                _logger.LogTrace("🗑️ Инвалидирован кэш КОРНЕВОГО КАТАЛОГА");
            }

            _logger.LogTrace("🗑️ Инвалидирован кэш для {FileName}", fileName);
        }

        /// <summary>
        /// Получает статистику кэширования
        /// </summary>
        public async Task<(int MetaCount, int SecurityCount, long MetaEstimatedSize, long SecurityEstimatedSize)> GetCacheStatsAsync()
        {
            var (metaCount, metaSize) = await _fileSystemHandler.GetMetadataCacheStatsAsync();

            int securityCount = _securityCache.Count;
            long securitySize = 0;
            if (securityCount > 0)
            {
                // The size is estimated from the first entry only, with 256 bytes assumed when it
                // has no data; for example 10 entries of 512 bytes give 5120.
                int avgSize = _securityCache.Values.FirstOrDefault().Data?.Length ?? 256;
                securitySize = (long)securityCount * avgSize;
            }

            return (metaCount, securityCount, metaSize, securitySize);
        }

        /// <summary>
        /// 🎯 МЕТРИКИ: Записать вызов метода для отслеживания статистики
        /// </summary>
        private void LogMethodCall(string methodName, string fileName)
        {
            try
            {
                var key = $"{methodName}:{fileName}";
                // AddOrUpdate keeps the count correct under concurrent calls; the key joins method
                // and file with a colon.
                var count = _methodCallCounts.AddOrUpdate(key, 1, (k, v) => v + 1);
                
                // Логируем каждый N-й вызов для одного файла
                if (count % METRICS_LOG_FREQUENCY == 0)
                {
                    _logger.LogDebug("📊 {Method}: {FileName} - вызван {Count} раз", methodName, fileName, count);
                }
            }
            catch (Exception ex)
            {
                _logger.LogTrace(ex, "Ошибка при записи метрики для {Method}:{FileName}", methodName, fileName);
            }
        }

        /// <summary>
        /// 🎯 МЕТРИКИ: Получить статистику вызовов для конкретного файла
        /// </summary>
        public Dictionary<string, int> GetFileMethodCallStats(string fileName = null)
        {
            var stats = new Dictionary<string, int>();
            foreach (var kvp in _methodCallCounts)
            {
                // The match is a substring test on the whole key, so a short name can also match
                // other files or method names.
                if (fileName == null || kvp.Key.Contains(fileName))
                {
                    stats[kvp.Key] = kvp.Value;
                }
            }
            return stats;
        }

        /// <summary>
        /// 🎯 МЕТРИКИ: Получить общую сводку по методам (сумма всех файлов)
        /// </summary>
        public Dictionary<string, int> GetMethodCallSummary()
        {
            var summary = new Dictionary<string, int>();
            foreach (var kvp in _methodCallCounts)
            {
                // The key is split at the first colon only, so file paths that contain colons
                // still sum under the right method.
                var methodName = kvp.Key.Split(':')[0];
                if (summary.ContainsKey(methodName))
                {
                    summary[methodName] += kvp.Value;
                }
                else
                {
                    summary[methodName] = kvp.Value;
                }
            }
            return summary;
        }

        /// <summary>
        /// 🎯 МЕТРИКИ: Логировать сводку по методам (для отладки производительности)
        /// </summary>
        public void LogMethodCallSummary()
        {
            var summary = GetMethodCallSummary();
            if (summary.Count == 0)
            {
                _logger.LogInformation("📊 VFS метрики: нет записанных вызовов");
                return;
            }

            _logger.LogInformation("📊 ============ VFS МЕТРИКИ - СВОДКА ПО МЕТОДАМ ============");
            foreach (var kvp in summary.OrderByDescending(kvp => kvp.Value))
            {
                _logger.LogInformation("📊   {Method}: {Count} вызовов", kvp.Key, kvp.Value);
            }
            _logger.LogInformation("📊 ========================================================");
        }

        /// <summary>
        /// 🔥 Освободить место в кэше чтения, удалив старые файлы до требуемого размера
        /// Использует LRU (Least Recently Used) - удаляем самые старые
        /// </summary>
        private void EnsureReadCacheCapacity(long requiredSize)
        {
            // Пока кэш переполнен, удаляем старые файлы (LRU - Least Recently Used)
            while (System.Threading.Interlocked.Read(ref _readCacheTotalSize) + requiredSize > MAX_READ_CACHE_TOTAL_SIZE && !_readCache.IsEmpty)
            {
                // Найти самый старый файл по времени последнего доступа
                string? oldestFile = null;
                DateTime oldestTime = DateTime.MaxValue;

                // A full scan of the access times finds the oldest entry, so each eviction costs
                // time in proportion to the number of cached files.
                foreach (var kvp in _readCacheAccessTime)
                {
                    if (kvp.Value < oldestTime)
                    {
                        oldestTime = kvp.Value;
                        oldestFile = kvp.Key;
                    }
                }

                if (oldestFile != null)
                {
                    RemoveFromReadCache(oldestFile);
                    _logger.LogDebug("🗑️ Read cache LRU eviction: {FileName}, total: {TotalMB:F1} MB",
                        oldestFile, System.Threading.Interlocked.Read(ref _readCacheTotalSize) / (1024.0 * 1024.0));
                }
                else
                {
                    // When the cache is not empty but no access times are recorded, nothing can be
                    // chosen, so the loop stops here.
                    break; // Нет файлов для удаления
                }
            }
        }

        /// <summary>
        /// Удалить файл из кэша чтения и обновить счётчик размера
        /// </summary>
        private void RemoveFromReadCache(string fileName)
        {
            if (_readCache.TryRemove(fileName, out var data))
            {
                // The total is reduced only when the entry was actually removed, so a second
                // removal of the same file does not lower it twice.
                System.Threading.Interlocked.Add(ref _readCacheTotalSize, -data.Length);
                _readCacheAccessTime.TryRemove(fileName, out _);
            }
        }

        /// <summary>
        /// Очищает кэш чтения
        /// </summary>
        private void ClearReadCache()
        {
            _readCache.Clear();
            // The total is reset together with the cache so that the capacity check starts from
            // zero.
            System.Threading.Interlocked.Exchange(ref _readCacheTotalSize, 0);
            _readCacheAccessTime.Clear();
            // The file id to path map is cleared together with the read cache.
            _fileIdToPath.Clear();
        }

        #endregion
    }
}
