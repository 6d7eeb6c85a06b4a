using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrameLor.Wpf.Services.SignalR;
using Fsp;
using Fsp.Interop;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.Services.VFS
{
    /// <summary>
    /// Класс с операциями файловой системы для WinFsp
    /// </summary>
    internal partial class VFSOperations : FileSystemBase, IDisposable
    {
        /// <summary>
        /// Переименовывает файл или директорию
        /// Переопределяет метод из FileSystemBase для поддержки переименования
        /// </summary>
        /// <param name="FileNode0">Контекст файла (исходный файл)</param>
        /// <param name="FileDesc">Дескриптор файла (не используется)</param>
        /// <param name="FileName">Путь к исходному файлу/директории в VFS</param>
        /// <param name="NewFileName">Новый путь файла/директории в VFS</param>
        /// <param name="ReplaceIfExists">Заменить целевой файл, если он существует</param>
        /// <returns>0 при успехе, иначе код ошибки NTSTATUS</returns>
        public override int Rename(
            Object FileNode0,
            Object FileDesc,
            String FileName,
            String NewFileName,
            Boolean ReplaceIfExists)
        {
            try
            {
                // Проверяем корректность контекста файла
                if (!(FileNode0 is FileContext context))
                {
                    _logger.LogError("❌ Rename: Invalid file context");
                    return STATUS_INVALID_PARAMETER;
                }

                // Проверяем, что FileName и NewFileName не null или empty
                if (string.IsNullOrEmpty(FileName) || string.IsNullOrEmpty(NewFileName))
                {
                    _logger.LogWarning("⚠️ Rename: Пустой путь исходного или целевого файла: {FileName} -> {NewFileName}", FileName, NewFileName);
                    return STATUS_INVALID_PARAMETER;
                }

                _logger.LogInformation("🔄 Rename: {FileName} -> {NewFileName}, ReplaceIfExists: {ReplaceIfExists}", 
                    FileName, NewFileName, ReplaceIfExists);

                // КРИТИЧНО - инвалидируем кэш ОБОИХ путей (исходного И целевого) ДО любых операций
                // Это гарантирует, что Explorer получит свежие данные при переименовании
                _l0MetadataCache.TryRemove(FileName, out _);
                _l0MetadataCache.TryRemove(NewFileName, out _);
                
                // Проверяем, является ли исходный файл временным
                bool isSourceTemp = TemporaryFileDetector.IsTemporaryFile(FileName);
                bool isTargetTemp = TemporaryFileDetector.IsTemporaryFile(NewFileName);

                // Сценарий 2 - Перенос из временного во временный (остается в памяти)
                if (isSourceTemp)
                {
                    string sourceCategory = TemporaryFileDetector.GetTemporaryFileCategory(FileName);
                    _logger.LogInformation("⚡ Rename: Исходный файл временный [{Category}]: {FileName} -> {NewFileName}", 
                        sourceCategory, FileName, NewFileName);

                    if (isTargetTemp)
                    {
                        string targetCategory = TemporaryFileDetector.GetTemporaryFileCategory(NewFileName);
                        _logger.LogInformation("⚡ Rename: Целевой файл тоже временный [{TargetCategory}], переименование в памяти", targetCategory);

                        // Перемещаем данные в памяти
                        if (!_localFileData.ContainsKey(FileName) && !_localFileMetadata.ContainsKey(FileName))
                        {
                            _logger.LogWarning("⚠️ Rename: Временный файл не найден в памяти: {FileName}", FileName);
                            return STATUS_OBJECT_NAME_NOT_FOUND;
                        }

                        // Перемещаем TempFileBuffer
                        if (_localFileData.TryRemove(FileName, out var fileData))
                        {
                            _localFileData[NewFileName] = fileData;
                            _logger.LogTrace("✅ Rename: Данные перемещены в памяти: {OldSize} байт", fileData.Length);
                        }

                        // Перемещаем метаданные
                        if (_localFileMetadata.TryRemove(FileName, out var metadata))
                        {
                            metadata.VirtualPath = NewFileName;
                            metadata.Name = Path.GetFileName(NewFileName);
                            metadata.LastWriteTime = DateTime.UtcNow;
                            _localFileMetadata[NewFileName] = metadata;
                            _logger.LogTrace("✅ Rename: Метаданные обновлены в памяти");
                        }

                        // Обновляем атомарную связку (если temp участвует в сохранении Office-документа)
                        foreach (var kvp in _officeAtomicRename)
                        {
                            if (kvp.Value == null)
                            {
                                continue;
                            }

                            if (kvp.Value.Equals(FileName, StringComparison.OrdinalIgnoreCase))
                            {
                                // Writing to a ConcurrentDictionary while enumerating it does not
                                // throw. Only values equal to the old temp name, ignoring case,
                                // are pointed at the new temp name.
                                _officeAtomicRename[kvp.Key] = NewFileName;
                                _logger.LogDebug("🔗 Atomic Office Save: связка {DocPath} обновлена temp {OldTemp} -> {NewTemp}", kvp.Key, FileName, NewFileName);
                            }
                        }

                        _logger.LogInformation("✅ Rename: Временный файл успешно переименован в памяти [{Category}] -> [{TargetCategory}]", sourceCategory, targetCategory);
                        return 0;
                    }
                    else
                    {
                        // Перенос из временного на сервер (с созданием файла если не существует)
                        _logger.LogInformation("⚡ Rename: Целевой файл обычный, переносим данные на сервер: {NewFileName}", NewFileName);

                        // 🔒 SECURITY: Запрещаем создание новых файлов непосредственно в корне диска VFS (R:\) или в корень R:\<GUID>\.
                        // Файлы должны создаваться в подпапках (G0/G1), а не в корне.
                        var normalizedTarget = NewFileName?.Replace('\\', '/').TrimStart('/');
                        // After slashes are unified and leading ones trimmed, a target with no
                        // separator is refused. For example "a.docx" is refused, while "X/a.docx"
                        // splits into 2 parts and passes.
                        if (string.IsNullOrEmpty(normalizedTarget) || !normalizedTarget.Contains("/") || normalizedTarget.Split('/').Length <= 1)
                        {
                            _logger.LogWarning("⚠️ Rename Scenario 2: Целевой путь в корне VFS, создание запрещено: {NewFileName}. Тихо отказываем (STATUS_ACCESS_DENIED) — Word пропустит backup.", NewFileName);
                            // On refusal the temp file's data and metadata are discarded, so
                            // nothing of it stays in memory under the old name.
                            _localFileData.TryRemove(FileName, out _);
                            _localFileMetadata.TryRemove(FileName, out _);
                            return STATUS_ACCESS_DENIED;
                        }

                        if (!_localFileData.TryGetValue(FileName, out var tempBuf))
                        {
                            _logger.LogWarning("⚠️ Rename: Данные временного файла не найдены в памяти: {FileName}", FileName);
                            return STATUS_OBJECT_NAME_NOT_FOUND;
                        }

                        _logger.LogDebug("Rename: Получены данные временного файла из памяти: {Size} байт", tempBuf.Length);

                        // КРИТИЧЕСКАЯ ЗАЩИТА: Пустые файлы не переносятся в кэш сервера.
                        // Это предотвращает сохранение пустых файлов при ошибках в программах.
                        if (tempBuf.Length == 0)
                        {
                            _logger.LogWarning("Rename: Данные временного файла пусты, отклоняем перенос на сервер: {FileName} -> {NewFileName}", FileName, NewFileName);
                            return STATUS_UNSUCCESSFUL;
                        }

                        byte[] fileData = tempBuf.ToArray();

                        // Защита от записи битых Office Open XML файлов (атомарная обертка Word/Excel/PowerPoint)
                        // Для расширений .docx, .xlsx, .pptx и т.д. проверяем сигнатуру PK (ZIP)
                        var extension = Path.GetExtension(NewFileName)?.ToLowerInvariant();
                        if (IsOfficeOpenXmlExtension(extension))
                        {
                            // Проверяем наличие сигнатуры ZIP: 50 4B 03 04 (PK..)
                            if (fileData.Length >= 4 && (fileData[0] != 0x50 || fileData[1] != 0x4B || fileData[2] != 0x03 || fileData[3] != 0x04))
                            {
                                _logger.LogWarning("Rename: Файл {NewFileName} имеет расширение Office, но данные ({Size} байт) не содержат ZIP-сигнатуру (PK). Файл потенциально повреждён, отклоняем загрузку на сервер.", NewFileName, fileData.Length);
                                return STATUS_UNSUCCESSFUL;
                            }
                        }

                        var newPathKeyForOffice = NewFileName ?? string.Empty;
                        // Office: временный свап (Save As) — связка была зарегистрирована при GetFileInfo или при Create
                        bool isOfficeWriteback = _officeAtomicRename.TryRemove(newPathKeyForOffice, out var linkedTempForCleanup);

                        // Проверяем, существует ли целевой файл на сервере
                        var targetFile = Task.Run(async () => await _fileSystemHandler.GetFileInfoAsync(NewFileName)).Result;
                        if (targetFile != null && !ReplaceIfExists && !isOfficeWriteback)
                        {
                            _logger.LogWarning("⚠️ Rename: Целевой файл уже существует, ReplaceIfExists=false: {NewFileName}", NewFileName);
                            return STATUS_OBJECT_NAME_COLLISION;
                        }

                        // Создаем или обновляем файл на сервере
                        try
                        {
                            if (isOfficeWriteback)
                            {
                                _logger.LogInformation("🔗 Atomic Office Save: завершение для {File}, temp={Temp}, data={Size} байт", NewFileName, linkedTempForCleanup, fileData.Length);
                                var totalWriteOffice = Task.Run(async () => await _fileSystemHandler.WriteFileAsync(NewFileName, fileData, 0, true)).Result;
                                _logger.LogInformation("✅ Atomic Office Save: файл обновлён на сервере, записано {Bytes} байт", totalWriteOffice);
                            }
                            else if (targetFile != null)
                            {
                                // Заменим существующий файл на сервере
                                _logger.LogInformation("🔄 Rename: Обновление существующего файла на сервере: {NewFileName}", NewFileName);
                                var written = Task.Run(async () => await _fileSystemHandler.WriteFileAsync(NewFileName, fileData, 0, false)).Result;
                                _logger.LogInformation("✅ Rename: Файл обновлен на сервере, записано {Bytes} байт", written);
                            }
                            else
                            {
                                // Создаем новый файл на сервере
                                _logger.LogInformation("➕ Rename: Создание нового файла на сервере: {NewFileName}", NewFileName);
                                
                                var createdFile = Task.Run(async () => await _fileSystemHandler.CreateFileAsync(NewFileName, FileAttributes.Normal)).Result;
                                if (createdFile == null)
                                {
                                    _logger.LogError("❌ Rename: Не удалось создать файл на сервере: {NewFileName}", NewFileName);
                                    return STATUS_UNSUCCESSFUL;
                                }
                                
                                _logger.LogDebug("✅ Rename: Файл создан на сервере, записываем данные...");
                                
                                var written = Task.Run(async () => await _fileSystemHandler.WriteFileAsync(NewFileName, fileData, 0, false)).Result;
                                _logger.LogInformation("✅ Rename: Новый файл создан на сервере, записано {Bytes} байт", written);
                            }

                            // Если запись успешна, удаляем временный файл из памяти
                            _localFileData.TryRemove(FileName, out _);
                            _localFileMetadata.TryRemove(FileName, out _);

                            // The linked temp file keeps its in-memory data here. Only a log line
                            // is written for it.
                            if (isOfficeWriteback && linkedTempForCleanup != null)
                            {
                                // NOT removing _localFileData for the linked temp file!
                                // Word/Excel need to read the temp file to verify its contents before/after RenameFile
                                // (privileged:// path verification). Removing it causes FILE_NOT_FOUND, sharing violation,
                                // or corrupted data which prevents the master file from being saved.
                                _logger.LogDebug("🔒 Rename: Backup-файл {LinkedTemp} оставлен в памяти для верификации Word", linkedTempForCleanup);
                            }

                            _logger.LogDebug("🧹 Rename: Временный файл удален из памяти: {FileName}", FileName);

                            // Инвалидируем кэш метаданных для обоих путей
                            InvalidateMetadataCache(NewFileName);
                            RemoveFromReadCache(NewFileName);
                            
                            var parentDir1 = Path.GetDirectoryName(NewFileName);
                            if (!string.IsNullOrEmpty(parentDir1))
                            {
                                InvalidateMetadataCache(parentDir1);
                            }

                            _logger.LogInformation("✅ Rename: Временный файл успешно перенесен на сервер [{Category}]: {FileName} -> {NewFileName}{AtomicNote}", 
                                sourceCategory, FileName, NewFileName, isOfficeWriteback ? " (atomic office save)" : "");

                            // No server lock is released in this method. The entry is only read
                            // for its reference count.
                            if (isOfficeWriteback && !string.IsNullOrEmpty(NewFileName) &&
                                _serverLocksByPath.TryGetValue(NewFileName, out var saveLockEntry))
                            {
                                _logger.LogDebug("🔓 Atomic Save: unlock отложен до Close/owner-lock (RefCount={RefCount}): {File}",
                                    saveLockEntry.WriteHandleRefCount, NewFileName);
                            }

                            // Explorer НЕ должен открывать/держать сустовые пути атомарного Save: дочернее/связанное temp.
                            // Не вызываем Dispose() WinFSP-хендла (deadlock), но уведомляем Explorer, что пути исчезли.
                            // Это предотвращает ошибки "Исполнение файла невозможно" от Excel, который крутит эти пути через модальный COM.
                            try
                            {
                                // Notification errors are logged and swallowed, so the rename
                                // still reports success once the server write has completed.
                                NotifyOfChange(NotifyAction.RemovedFile, FileName, false);
                                NotifyOfChange(NotifyAction.ModifiedFile, NewFileName, false);
                                if (!string.IsNullOrEmpty(parentDir1))
                                {
                                    NotifyOfChange(NotifyAction.ModifiedFile, parentDir1, false);
                                }
                            }
                            catch (Exception notifyEx)
                            {
                                _logger.LogWarning(notifyEx, "⚠️ Rename Scenario 2: Ошибка NotifyOfChange для {Old} -> {New}", FileName, NewFileName);
                            }

                            return 0;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "❌ Rename: Ошибка при переносе временного файла на сервер: {FileName} -> {NewFileName}", FileName, NewFileName);
                            return MapExceptionToNtStatus(ex);
                        }
                    }
                }
                // Сценарий 3 - Перенос из обычного (возможно на сервере) во временный (остается в памяти у клиента)
                else if (!isSourceTemp && isTargetTemp)
                {
                    string targetCategory = TemporaryFileDetector.GetTemporaryFileCategory(NewFileName);
                    _logger.LogInformation("⚡ Rename: Переименование обычного файла во временный [{Category}]: {FileName} -> {NewFileName}", 
                        targetCategory, FileName, NewFileName);

                    // Office atomic-save: регистрируем rename заранее, чтобы Rename(temp → FileName) мог корректно
                    // отличить RTL-swap (Word/Excel backup) от истинного rename-over (перезапись существующего файла).
                    // Без этого Rename(temp → FileName) обрабатывается как RTL-swap и через 400ms after-swap scan
                    // мог откатить просьбу Office (ERROR_ACCESS_DENIED для STATUS_OBJECT_NAME_COLLISION).
                    _officeAtomicRename[FileName] = NewFileName;
                    _logger.LogDebug("🔗 Atomic Office Save: ранняя связка {Original} -> {Temp} (до AssembleFullFile)",
                        FileName, NewFileName);

                    // 🆕 Теперь сохраняем в память (как при создании временных файлов), но НЕ удаляем исходный с сервера
                    try
                    {
                        // Получаем информацию об исходном файле и содержимое
                        // AssembleFullFileAsync целенаправленно ОБХОДИТ наш in-memory электролит пусковой памяти (_localFileData).
                        // Это гарантирует, что мы не прочитаем собственную незаконченную запись (dirty data) из памяти клиента
                        // и прокиним в localStorage ТОЛЬКО чистые и подтвержденные серверные данные (Server Truth).
                        var originalFile = Task.Run(async () => await _fileSystemHandler.GetFileInfoAsync(FileName)).Result;
                        if (originalFile == null)
                        {
                            _officeAtomicRename.TryRemove(FileName, out _);
                            _logger.LogWarning("⚠️ Rename: Исходный файл не найден на сервере: {FileName}", FileName);
                            return STATUS_OBJECT_NAME_NOT_FOUND;
                        }

                        if (originalFile.IsDirectory)
                        {
                            _officeAtomicRename.TryRemove(FileName, out _);
                            _logger.LogError("❌ Rename: Попытка переименовать папку во временный файл: {FileName}", FileName);
                            return STATUS_INVALID_PARAMETER;
                        }

                        _logger.LogDebug("📥 Rename: Скачиваем файл с сервера: {FileName}, Size={Size} байт", FileName, originalFile.Size);

                        // Скачиваем содержимое файла
                        // ИСПОЛЬЗУЕМ AssembleFullFileAsync для получения полного содержимого файла
                        // (в отличие от ReadFileAsync, который возвращает только диапазон)
                        var fileContent = Task.Run(async () => await _fileSystemHandler.AssembleFullFileAsync(FileName)).Result;
                        // A null or empty download is treated as an empty file, not as an error.
                        // The temp copy then starts with 0 bytes.
                        if (fileContent == null || fileContent.Length == 0)
                        {
                            _logger.LogWarning("⚠️ Rename: Не удалось скачать данные файла: {FileName}", FileName);
                            fileContent = Array.Empty<byte>(); // Создаем пустой файл, если скачивание не удалось
                        }

                        _logger.LogDebug("✅ Rename: Данные скачаны с сервера: {Size} байт", fileContent.Length);

                        // 🆕 РЕАЛИЗАЦИЯ В ОПЕРАТИВНОЙ ПАМЯТИ
                        // СОХРАНЯЕМ данные временного файла в локальную память, НЕ УДАЛЯЕМ исходный файл с сервера!
                        // Это позволяет нам использовать новое имя временного файла без конфликта с существующим файлом на сервере
                        
                        var tempBufForRename = new TempFileBuffer(fileContent.Length);
                        // The copy runs only for non-empty content, and Length stays unset for an
                        // empty buffer.
                        if (fileContent.Length > 0)
                        {
                            Buffer.BlockCopy(fileContent, 0, tempBufForRename.Buffer, 0, fileContent.Length);
                            tempBufForRename.Length = fileContent.Length;
                        }

                        // AddOrUpdate replaces any buffer already held under the temp name with
                        // the freshly downloaded one.
                        _localFileData.AddOrUpdate(NewFileName, tempBufForRename, (key, oldValue) => tempBufForRename);

                        // Сохраняем метаданные временного файла в памяти
                        var metadata = new VirtualFileInfo
                        {
                            VirtualPath = NewFileName,
                            Name = Path.GetFileName(NewFileName),
                            Size = fileContent.Length,
                            IsDirectory = false,
                            Attributes = FileAttributes.Normal,
                            CreationTime = originalFile.CreationTime,
                            LastWriteTime = DateTime.UtcNow,
                            LastAccessTime = DateTime.UtcNow
                        };
                        // The creation time comes from the server original, while write and access
                        // times are set to now. This makes the temp copy look freshly written.
                        _localFileMetadata.AddOrUpdate(NewFileName, metadata, (key, oldValue) => metadata);

                        _logger.LogDebug("✅ Rename: Метаданные сохранены в локальную память: {FileName}", NewFileName);

                        // Удерживаем serverside-контент оригинала в дельта-базе под ОРИГИНАЛЬНЫМ путём.
                        // Server будет хранить svUploaded/блоки под оригинальным FK; прогресс-чекинг от клиента
                        // сравнивается по FK → оригинальный путь. VFS xxxx.tmp — локалный алиас, на сервере НЕ создавать.
                        // Это ключевой fix для Excel/Word atomic-save: server путь остаётся видимым
                        // через существующие блоки/max_uploaded, даже пока локалный файл
                        // xxxx.tmp доступен только по VFS-пути R:\<GUID>\....
                        if (originalFile.FileId.HasValue && fileContent.Length > 0)
                        {
                            _fileSystemHandler.PreserveDeltaBase(
                                FileName,
                                fileContent);

                            // Регистрируем связку для Office Atomic Save — последующий
                            // Rename(original → *.tmp) установит (original → tempName) и подавит "Old file rename filter".
                            _officeAtomicRename[FileName] = NewFileName;

                            _logger.LogDebug(
                                "🔗 Atomic Office Save: связка {Original} -> {Temp}, FileId={FileId}, delta base сохранён ({Size} байт)",
                                FileName, NewFileName, originalFile.FileId.Value, fileContent.Length);
                        }
                        else if (!originalFile.FileId.HasValue)
                        {
                            // Нет FileId у оригинала — связку снять, чтобы Rename(temp → FileName) корректно
                            // распознал rename-over (иначе "Old file rename filter" откатит его к исходному имени).
                            _officeAtomicRename.TryRemove(FileName, out _);
                            _logger.LogWarning(
                                "⚠️ Atomic Office Save: нет FileId у {Original} — ранняя связка снята",
                                FileName);
                        }

                        // Инвалидируем кэш
                        InvalidateMetadataCache(FileName);
                        var parentDir = Path.GetDirectoryName(FileName);
                        if (!string.IsNullOrEmpty(parentDir)){InvalidateMetadataCache(parentDir);}

                        _logger.LogInformation("✅ Rename: Обычный файл перенесен в локальную память [{Category}]: {FileName} -> {NewFileName}, Size={Size} байт (оригинал сохранён на сервере)", 
                            targetCategory, FileName, NewFileName, fileContent.Length);

                        // Не вызываем Dispose() WinFSP-хендла (deadlock), но уведомляем Explorer о появлении NewFileName
                        // и об изменении родительской папки.
                        try
                        {
                            NotifyOfChange(NotifyAction.AddedFile, NewFileName, false);
                            if (!string.IsNullOrEmpty(parentDir))
                            {
                                NotifyOfChange(NotifyAction.ModifiedFile, parentDir, false);
                            }
                        }
                        catch (Exception notifyEx)
                        {
                            _logger.LogWarning(notifyEx, "⚠️ Rename Scenario 3: Ошибка NotifyOfChange для {File}", NewFileName);
                        }

                        return 0;
                    }
                    catch (Exception ex)
                    {
                        // Явный rollback регистрации atomic-rename, чтобы не оставить stale-связку
                        _officeAtomicRename.TryRemove(FileName, out _);
                        _logger.LogError(ex, "❌ Rename: Ошибка при переносе обычного файла в локальную память: {FileName} -> {NewFileName}", FileName, NewFileName);
                        return STATUS_UNSUCCESSFUL;
                    }
                }

                _logger.LogDebug("🔄 Rename: Обычное переименование файла через сервер");

                // Получаем информацию об исходном файле/директории
                var file = Task.Run(async () => await _fileSystemHandler.GetFileInfoAsync(FileName)).Result;
                if (file == null)
                {
                    _logger.LogWarning("File not found: {FileName}", FileName);
                    return STATUS_OBJECT_NAME_NOT_FOUND;
                }

                var isDirectory = file.IsDirectory;

                // Выполняем переименование через FileSystemHandler
                var result = Task.Run(async () => await _fileSystemHandler.MoveAsync(FileName, NewFileName, ReplaceIfExists)).Result;

                if (result)
                {
                    _logger.LogInformation("✅ Rename: Успешно переименован {ItemType} {FileName} -> {NewFileName}",
                        isDirectory ? "папка" : "файл", FileName, NewFileName);

                    // Обновляем тикет state, in-flight state и writeback тикет под новыми путями
                    // Это сохраняет прогресс upload/download при переименовании и предотвращает повторную загрузку
                    RebindPathState(FileName, NewFileName, isDirectory);
                    _fileSystemHandler.RebindPathState(FileName, NewFileName, isDirectory);

                    // 🆕 Инвалидируем кэш метаданных для обоих путей и их родительских директорий
                    var parentDir = Path.GetDirectoryName(FileName);
                    var newParentDir = Path.GetDirectoryName(NewFileName);
                    InvalidateMetadataCache(FileName);
                    if (!string.IsNullOrEmpty(parentDir))
                    {
                        InvalidateMetadataCache(parentDir);
                    }
                    InvalidateMetadataCache(NewFileName);
                    // The new parent is refreshed only when it differs from the old one, ordinal
                    // and case-sensitive, so a rename inside one folder touches that folder once.
                    if (!string.IsNullOrEmpty(newParentDir) && newParentDir != parentDir)
                    {
                        InvalidateMetadataCache(newParentDir);
                    }

                    // Обновляем маппинг FileId -> new path
                    if (file.FileId.HasValue)
                    {
                        // Only the mapping for the renamed item's own FileId is updated. Entries
                        // for children of a moved folder are not touched here.
                        _fileIdToPath[file.FileId.Value] = NewFileName;
                    }

                    // Уведомляем Windows Explorer об изменении для наблюдаемого
                    // родительского каталога, а не только прямых системных элементов VFS.
                    try
                    {
                        NotifyOfChange(NotifyAction.RenamedOldFile, FileName, false);
                        NotifyOfChange(NotifyAction.RenamedNewFile, NewFileName, false);

                        // Обновляем сами родительские каталоги, потому что Explorer обычно наблюдает их,
                        // а не элементы напрямую внутри каталога /win/ проверки на сервере.
                        if (!string.IsNullOrEmpty(parentDir))
                        {
                            NotifyOfChange(NotifyAction.ModifiedFile, parentDir, false);
                        }

                        if (!string.IsNullOrEmpty(newParentDir) && newParentDir != parentDir)
                        {
                            NotifyOfChange(NotifyAction.ModifiedFile, newParentDir, false);
                        }
                    }
                    catch (Exception notifyEx)
                    {
                        // Explorer notification is important, but do not break the FS operation if it fails.
                        _logger.LogWarning(notifyEx, "⚠️ Rename: Ошибка уведомления Explorer для {Old} -> {New}", FileName, NewFileName);
                    }

                    // Диагностический маркер: теперь операция дополнительно логирует, что отправила
                    // уведомления для FOLDER/путей (старый/новый). Это поможет поймать случаи, когда Explorer
                    // не обновил свой список с превью (ранее отправлялись только уведомления для файлов).
                    _logger.LogInformation("🗑️ Rename: Кэш инвалидирован, Explorer уведомлён для {Old} -> {New}", FileName, NewFileName);

                    return 0; // STATUS_SUCCESS
                }
                else
                {
                    _logger.LogWarning("⚠️ Rename: Не удалось переименовать {FileName} -> {NewFileName}", FileName, NewFileName);
                    // A false result from MoveAsync is reported as STATUS_UNSUCCESSFUL, and
                    // nothing is logged about the cause.
                    return STATUS_UNSUCCESSFUL;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Rename: Ошибка переименования {FileName} -> {NewFileName}", FileName, NewFileName);
                // Any exception outside the inner handlers is mapped to STATUS_UNSUCCESSFUL, so
                // the caller never receives the exception itself.
                return STATUS_UNSUCCESSFUL;
            }
        }

        private void RegisterOpenContext(FileContext? context)
        {
            // Contexts without a file name are never tracked, so they are also skipped on
            // unregister.
            if (context == null || string.IsNullOrEmpty(context.FileName))
            {
                return;
            }

            // Each path holds a set of contexts. The byte value is unused, and the dictionary
            // serves as a concurrent set.
            var pathContexts = _openContextsByPath.GetOrAdd(
                context.FileName,
                _ => new ConcurrentDictionary<FileContext, byte>());
            pathContexts.TryAdd(context, 0);
        }

        private void UnregisterOpenContext(FileContext? context)
        {
            if (context == null || string.IsNullOrEmpty(context.FileName))
            {
                return;
            }

            if (!_openContextsByPath.TryGetValue(context.FileName, out var pathContexts))
            {
                return;
            }

            pathContexts.TryRemove(context, out _);
            // The path entry is dropped once its last context leaves, so the path keys list only
            // paths with open handles.
            if (pathContexts.IsEmpty)
            {
                _openContextsByPath.TryRemove(context.FileName, out _);
            }
        }

        /// <summary>
        /// Полный rebind операционных состояний после успешного rename на сервере.
        /// FileContext.FileName (по значению), _writeBuffers, _localFileData, _localFileMetadata,
        /// _cadDeferredUnlockCts — каждый должен перейти на новый path, иначе после rename
        /// наступает рассинхронизация: кэш отдаёт старые размеры, write-back льёт в
        /// несуществующий путь, локальные данные остаются под старым ключом.
        /// Поддерживает рекурсивный rename директорий: все path-префиксы под oldPath
        /// также мигрируются на основе newPath.
        /// </summary>
        internal void RebindPathState(string oldPath, string newPath, bool isDirectory)
        {
            // Null, empty or whitespace paths make this a no-op.
            if (string.IsNullOrWhiteSpace(oldPath) || string.IsNullOrWhiteSpace(newPath))
                return;

            // Names that differ only in case count as the same path, and nothing is moved.
            if (string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
                return;

            // 1. Снормализовать пути (виндовые пути / в \, без trailing)
            string normalizedOldPath = NormalizeOpsPath(oldPath);
            string normalizedNewPath = NormalizeOpsPath(newPath);

            // Write buffers on the old path are only logged. They are still moved along with the
            // other state below.
            if (_writeBuffers.ContainsKey(normalizedOldPath))
            {
                _logger.LogWarning(
                    "RebindPathState: на старом пути есть _writeBuffers ({Old}) — возможен mid-flush во время rename",
                    normalizedOldPath);
            }

            // 2. Переименовать _openContextsByPath + в .FileName каждый контекст
            RebindOpenContexts(normalizedOldPath, normalizedNewPath, isDirectory);

            // 3. Переименовать словари состояний (ключ = path)
            RebindDictionaryEntry(_writeBuffers, normalizedOldPath, normalizedNewPath, isDirectory);
            RebindReadCache(normalizedOldPath, normalizedNewPath, isDirectory);
            RebindDictionaryEntry(_expectedFileSizes, normalizedOldPath, normalizedNewPath, isDirectory);
            RebindDictionaryEntry(_serverLocksByPath, normalizedOldPath, normalizedNewPath, isDirectory);
            RebindDictionaryEntry(_localFileData, normalizedOldPath, normalizedNewPath, isDirectory);
            RebindDictionaryEntry(_localFileMetadata, normalizedOldPath, normalizedNewPath, isDirectory);
            RebindDictionaryEntry(_cadDeferredUnlockCts, normalizedOldPath, normalizedNewPath, isDirectory);

            // 4. Переименовать _officeAtomicRename — вспомогательная функция для mapping (OriginalPath, TempPath)
            RebindOfficeAtomicRename(normalizedOldPath, normalizedNewPath, isDirectory);

            // 5. Инвалидировать метаданные кэши
            InvalidateOpsMetadataCachesForRebind(normalizedOldPath, normalizedNewPath, isDirectory);

            _logger.LogInformation(
                "RebindPathState (VFSOperations): {Old} → {New}, isDirectory={IsDir}",
                normalizedOldPath, normalizedNewPath, isDirectory);
        }

        /// <summary>
        /// Нормализует путь: прямые слеши → \ и убирает trailing separator.
        /// </summary>
        private static string NormalizeOpsPath(string path)
        {
            var normalized = path.Trim().Replace('/', '\\');

            // The Length > 1 test keeps the root "\" from being trimmed to an empty string.
            if (normalized.Length > 1 && normalized.EndsWith('\\'))
                normalized = normalized.TrimEnd('\\');

            return normalized;
        }

        /// <summary>
        /// Проверяет совпадает ли ключ с oldPath (полное) или либо на
        /// под-директорию при переименовании папки.
        /// Для ключа "C:\folder" + директория: "C:\folder\sub\file.txt" тоже совпадает.
        /// </summary>
        private static bool OpsPathMatches(string key, string oldPath, bool isDirectory)
        {
            // Example: with oldPath "\Docs" as a folder, "\docs" and "\Docs\a\b.txt" match, but
            // "\Docs2\x" does not. The trailing separator in the prefix prevents that sibling
            // match.
            if (string.Equals(key, oldPath, StringComparison.OrdinalIgnoreCase))
                return true;

            if (!isDirectory)
                return false;

            // Для директорий проверяем префиксы: всё что начинается с oldPath\ или равно oldPath
            string prefix = oldPath.EndsWith('\\') ? oldPath : oldPath + "\\";
            return key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Возвращает замещённый путь: oldPath → newPath.
        /// Для директорий исправляет устаревший префикс.
        /// </summary>
        private static string RemapOpsPath(string key, string oldPath, string newPath)
        {
            if (string.Equals(key, oldPath, StringComparison.OrdinalIgnoreCase))
                return newPath;

            // Precondition: key equals oldPath or starts with it, as OpsPathMatches ensures.
            // Example: key "\Docs\a.txt", old "\Docs", new "\Arch" gives suffix "\a.txt" and the
            // result "\Arch\a.txt". The casing of the key's tail is kept.
            string suffix = key.Substring(oldPath.Length);
            return newPath + suffix;
        }

        /// <summary>
        /// Заменить FileName у открытых контекстов на новый путь с поддержкой подпапок.
        /// </summary>
        private void RebindOpenContexts(string oldPath, string newPath, bool isDirectory)
        {
            // The keys are copied into a list first, so the dictionary can be changed while the
            // loop runs.
            var affectedPaths = _openContextsByPath.Keys
                .Where(k => OpsPathMatches(k, oldPath, isDirectory))
                .ToList();

            foreach (var pathKey in affectedPaths)
            {
                if (!_openContextsByPath.TryRemove(pathKey, out var contexts))
                    continue;

                if (contexts == null)
                    continue;

                var updatedPath = RemapOpsPath(pathKey, oldPath, newPath);
                // Any context set already registered at the target path is dropped and replaced by
                // the moved set.
                _openContextsByPath.TryRemove(updatedPath, out _);

                foreach (var context in contexts.Keys)
                    context.FileName = updatedPath;

                _openContextsByPath[updatedPath] = contexts;
            }
        }

        /// <summary>
        /// Переименовать запись в словаре с путем-ключом. Поддерживает директории.
        /// </summary>
        private static void RebindDictionaryEntry<TValue>(
            ConcurrentDictionary<string, TValue> dict,
            string oldPath,
            string newPath,
            bool isDirectory)
        {
            // Удаляем конфликтующие устаревшие записи по новым путям
            var conflictingKeys = dict.Keys
                .Where(key => OpsPathMatches(key, newPath, isDirectory))
                .ToList();

            foreach (var conflictKey in conflictingKeys)
                dict.TryRemove(conflictKey, out _);

            // Мигрируем и записи с исходным путем
            var affectedKeys = dict.Keys
                .Where(k => OpsPathMatches(k, oldPath, isDirectory))
                .ToList();

            foreach (var affectedKey in affectedKeys)
            {
                // A key removed concurrently since the snapshot is skipped.
                if (!dict.TryRemove(affectedKey, out var value))
                    continue;

                var updatedKey = RemapOpsPath(affectedKey, oldPath, newPath);
                // The indexer overwrites, so a value added at the target between the two passes is
                // replaced by the moved one.
                dict[updatedKey] = value;
            }
        }
    }
}
