/*
 * Adapts the volume to the WinFsp callback interface, covering mounting, volume information, size
 * and timestamp changes, delete marks and security lookups. Init must run first, because it
 * receives the host and sets the sector geometry that the allocation-unit constant relies on.
 * Metadata changes are not pushed out right away: they are staged in the Pending fields of the
 * per-handle FileContext and folded into the returned FileInfo by ApplyPendingMetadata. Paths that
 * TemporaryFileDetector classifies as temporary are served from _localFileData and
 * _localFileMetadata. Other paths go through FileSystemHandler, the write buffers and the
 * expected-size map.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
#pragma warning disable CA1422 // Validate platform compatibility — VFS Windows-only

using Microsoft.Extensions.Logging;
using Fsp;
using Fsp.Interop;
using BrameLor.Wpf.Helpers;
using BrameLor.Wpf.Services.TimeTracking;
using BrameLor.Wpf.Services.VFS;

namespace BrameLor.Wpf.Services.VFS
{
    internal partial class VFSOperations : FileSystemBase, IDisposable
    {
        // Метрики производительности
        private readonly ConcurrentDictionary<string, int> _methodCallCounts = new();
        
        private readonly ILogger<VFSOperations> _logger;
        private readonly FileSystemHandler _fileSystemHandler;
        /// <summary>
        /// Keys have the form "name|isDirectory", so a file and a directory with the same name get
        /// separate entries. An entry older than SECURITY_CACHE_TTL is removed and rebuilt on its
        /// next lookup.
        /// </summary>
        private readonly ConcurrentDictionary<string, (byte[] Data, DateTime CacheTime)> _securityCache = new();
        private readonly IHierarchicalCacheService _cacheService;
        private readonly IAdaptiveSyncStrategy _syncStrategy;

        /// <summary>
        /// The three trackers are optional; the constructor stores null when they are not supplied,
        /// so every use must allow for null.
        /// </summary>
        private readonly BrameLor.Wpf.Services.TimeTracking.IVfsFileActivityTracker? _vfsActivityTracker;

        private readonly BrameLor.Wpf.Services.TimeTracking.ITaskWeakFileAssociationTracker? _weakFileTracker;

        private readonly BrameLor.Wpf.Services.TimeTracking.IVfsProjectResolver? _vfsProjectResolver;

        /// <summary>
        /// Stays null until WinFsp calls Init with the host object.
        /// </summary>
        private Fsp.FileSystemHost? _Host;

        // Управление памятью для кэшей
        private const long MAX_READ_CACHE_TOTAL_SIZE = 512 * 1024 * 1024; // 512MB
        private long _readCacheTotalSize = 0;
        /// <summary>
        /// Path keys ignore case, which matches CaseSensitiveSearch = false in Init; "\A.TXT" and
        /// "\a.txt" share one entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte[]> _readCache = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, DateTime> _readCacheAccessTime = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reverse lookup from a file's Guid to its path.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, string> _fileIdToPath = new();
        // Кэш метаданных L0
        private readonly ConcurrentDictionary<string, (VirtualFileInfo Info, DateTime CacheTime)> _l0MetadataCache = new(StringComparer.OrdinalIgnoreCase);
        (Fsp.Interop.FileInfo Info, DateTime CachedTime)? _rootDirectoryCache;

        /// <summary>
        /// Pending writes per path. Keys use the default ordinal comparer, so they are
        /// case-sensitive. SetFileSize may trim, drop or empty the buffer for a path.
        /// </summary>
        private readonly ConcurrentDictionary<string, WriteBuffer> _writeBuffers = new();
        /// <summary>
        /// The inner dictionary serves as a set of open contexts per path; its byte values carry no
        /// meaning. Unmounted clears the whole map.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<FileContext, byte>> _openContextsByPath = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// SetFileSize writes the last positive size requested for a non-temporary path here and
        /// passes the same value to FileSystemHandler.SetExpectedFileSize.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _expectedFileSizes = new();
        // Локальный буфер для временных файлов, не видимых серверу
        private readonly ConcurrentDictionary<string, VFSOperations.TempFileBuffer> _localFileData = new();
        /// <summary>
        /// GetSecurityByName answers temporary paths only from this map; a temporary path missing
        /// here is reported as not found.
        /// </summary>
        private readonly ConcurrentDictionary<string, VirtualFileInfo> _localFileMetadata = new();
        private readonly ConcurrentDictionary<string, string> _officeAtomicRename = new(StringComparer.OrdinalIgnoreCase);

        private readonly ConcurrentDictionary<string, CancellationTokenSource> _cadDeferredUnlockCts = new(StringComparer.OrdinalIgnoreCase);

        private readonly ConcurrentDictionary<string, ServerLockEntry> _serverLocksByPath = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Размер оптимального буфера в зависимости от размера файла</summary>
        private static int GetOptimalBufferSize(long expectedFileSize)
        {
            // A size of zero or less means unknown and gets the 16 MB buffer. Both thresholds are
            // inclusive: 500 KB gets 1 MB, exactly 1 MB still gets 1 MB, 50 MB gets 16 MB, and 200
            // MB gets 64 MB.
            if (expectedFileSize <= 0) return MEDIUM_FILE_BUFFER; // mid-size буфер по умолчанию
            if (expectedFileSize <= SMALL_FILE_THRESHOLD) return SMALL_FILE_BUFFER;
            if (expectedFileSize <= MEDIUM_FILE_THRESHOLD) return MEDIUM_FILE_BUFFER;
            return LARGE_FILE_BUFFER; // PDF, CAD, архивы
        }
    
        // Константы для буферизации
        private const long SMALL_FILE_THRESHOLD = 1 * 1024 * 1024;     // 1 МБ = мелкие документы
        private const long MEDIUM_FILE_THRESHOLD = 100 * 1024 * 1024;  // 100 МБ = PDF, CAD, архивы
        
        // Размеры буферов
        private const int SMALL_FILE_BUFFER = 1 * 1024 * 1024;    // 1МБ для мелких документов
        private const int MEDIUM_FILE_BUFFER = 16 * 1024 * 1024;  // 16МБ для среднего размера
        private const int LARGE_FILE_BUFFER = 64 * 1024 * 1024;   // 64МБ для больших файлов (PDF, CAD, архивы)

        private const bool AllowOfflineWrite = false;

        // Константы NTSTATUS
        private const int STATUS_ACCESS_DENIED          = unchecked((int)0xC0000022);
        private const int STATUS_OBJECT_PATH_NOT_FOUND  = unchecked((int)0xC000003A);
        private const int STATUS_INVALID_PARAMETER      = unchecked((int)0xC000000D);
        private const int STATUS_UNEXPECTED_IO_ERROR    = unchecked((int)0xC00000C5);
        private const int STATUS_END_OF_FILE            = unchecked((int)0xC0000011);
        private const int STATUS_FILE_TOO_LARGE         = unchecked((int)0xC0000904);
        private const int STATUS_DISK_FULL              = unchecked((int)0xC000007F);

        // Константы для файловой системы
        private System.Threading.Timer _heartbeatTimer;
        /// <summary>
        /// Used as both the due time and the period, so the first heartbeat fires five minutes
        /// after construction and then every five minutes.
        /// </summary>
        private const int HEARTBEAT_INTERVAL_MS = 300000; // 5 минут
        private const int METRICS_LOG_FREQUENCY = 10; // Каждый 10-й вызов
        /// <summary>
        /// Equals the host geometry set in Init: SectorSize 4096 × SectorsPerAllocationUnit 8 =
        /// 32768 bytes.
        /// </summary>
        private const int ALLOCATION_UNIT = 32768; // 32KB для совместимости с MS Office
        private const string VOLUME_LABEL = "BrameLor VFS";
        private const string FILE_SYSTEM_NAME = "BRAMELOR";

        private const uint FILE_DIRECTORY_FILE = 0x01;
        
        // Флаги CleanupFlags (WinFsp)
        private const uint CleanupDelete = 0x01;
        private const uint CleanupSetAllocationSize = 0x02;
        private const uint CleanupSetArchiveBit = 0x10;

        /// <summary>
        /// Fails fast on any of the four required services. The heartbeat timer starts inside the
        /// constructor, and keeping it in a field holds a reference to it for as long as this
        /// object lives.
        /// </summary>
        public VFSOperations(
            ILogger<VFSOperations> logger,
            FileSystemHandler fileSystemHandler,
            IHierarchicalCacheService cacheService,
            IAdaptiveSyncStrategy syncStrategy,
            BrameLor.Wpf.Services.TimeTracking.IVfsFileActivityTracker? vfsActivityTracker = null,
            BrameLor.Wpf.Services.TimeTracking.ITaskWeakFileAssociationTracker? weakFileTracker = null,
            BrameLor.Wpf.Services.TimeTracking.IVfsProjectResolver? vfsProjectResolver = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _fileSystemHandler = fileSystemHandler ?? throw new ArgumentNullException(nameof(fileSystemHandler));
            _cacheService = cacheService ?? throw new ArgumentNullException(nameof(cacheService));
            _syncStrategy = syncStrategy ?? throw new ArgumentNullException(nameof(syncStrategy));
            _vfsActivityTracker = vfsActivityTracker;
            _weakFileTracker = weakFileTracker;
            _vfsProjectResolver = vfsProjectResolver;
            _heartbeatTimer = new System.Threading.Timer(OnHeartbeatTimer, null, HEARTBEAT_INTERVAL_MS, HEARTBEAT_INTERVAL_MS);
        }

        public override int ExceptionHandler(Exception ex)
        {
            // Records which process issued the failing request, so errors can be traced to an
            // application.
            int processId = GetOperationProcessId();
            string processName = GetProcessNameById(processId);
            _logger.LogError(ex, "💥 VFS Exception в процессе {Process} (PID: {PID}): {ExceptionType} - {Message}\n{StackTrace}",
                processName, processId, ex.GetType().Name, ex.Message, ex.StackTrace);

            // WinFsp calls this when a callback throws, and the status returned here is what the
            // caller sees instead of the exception.
            int status = MapExceptionToNtStatus(ex);
            _logger.LogError("💥 Возвращаем код: {StatusCode} ({StatusName})", status, GetNtStatusName(status));
            return status;
        }

        public override int Mounted(object Host)
        {
            // Only logs; no state is prepared at mount time.
            _logger.LogInformation("🟢 VFS СМОНТИРОВАН: BrameLor Virtual Drive успешно подключен к системе");
            _logger.LogInformation("📊 Конфигурация VFS активна");
            return STATUS_SUCCESS;
        }

        public override void Unmounted(object Host)
        {
            // No open handle survives an unmount, so the per-path context sets are dropped to
            // avoid keeping stale contexts.
            _openContextsByPath.Clear();
            _logger.LogInformation("🔴 VFS РАЗМОНТИРОВАН: BrameLor Virtual Drive отключен от системы");
        }

        public override int SetBasicInfo(object FileNode0, object FileDesc, uint FileAttributes, ulong CreationTime, ulong LastAccessTime, ulong LastWriteTime, ulong ChangeTime, out Fsp.Interop.FileInfo FileInfo)
        {
            try
            {
                // The node object is tried before the descriptor, and either one may carry the
                // FileContext. With no context the path falls back to "\" and the snapshot is
                // returned unchanged.
                var context = FileNode0 as FileContext ?? FileDesc as FileContext;
                string path = context?.FileName ?? "\\";
                _logger.LogDebug("🛠\uFE0F SetBasicInfo: Path='{Path}', Attr={FileAttributes}, Creation={CreationTime}, LastAccess={LastAccess}, LastWrite={LastWrite}",
                    path, FileAttributes, CreationTime, LastAccessTime, LastWriteTime);

                var fileInfo = BuildFileInfoSnapshot(context, path);

                if (context != null)
                {
                    // WinFsp uses uint.MaxValue for attributes and 0 for a timestamp to mean
                    // "leave unchanged", so only the fields that were actually supplied are
                    // staged. Attr = MaxValue with LastWrite = 0 therefore changes nothing.
                    if (FileAttributes != uint.MaxValue)
                    {
                        context.PendingFileAttributes = FileAttributes;
                        fileInfo.FileAttributes = FileAttributes;
                    }
                    if (CreationTime != 0)
                    {
                        context.PendingCreationTime = CreationTime;
                        fileInfo.CreationTime = CreationTime;
                    }
                    if (LastAccessTime != 0)
                    {
                        context.PendingLastAccessTime = LastAccessTime;
                        fileInfo.LastAccessTime = LastAccessTime;
                    }
                    if (LastWriteTime != 0)
                    {
                        context.PendingLastWriteTime = LastWriteTime;
                        fileInfo.LastWriteTime = LastWriteTime;
                    }
                    if (ChangeTime != 0)
                    {
                        context.PendingChangeTime = ChangeTime;
                        fileInfo.ChangeTime = ChangeTime;
                    }
                    // The changes are held on the context and in the returned info; nothing is
                    // sent to the server from this method.
                    context.ApplyPendingMetadata(ref fileInfo);
                }

                FileInfo = fileInfo;
                return STATUS_SUCCESS;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ SetBasicInfo: Ошибка обработки метаданных");
                FileInfo = default;
                return STATUS_UNSUCCESSFUL;
            }
        }

        public override int SetFileSize(object FileNode0, object FileDesc, ulong NewSize, bool SetAllocationSize, out Fsp.Interop.FileInfo FileInfo)
        {
            try
            {
                var context = FileNode0 as FileContext ?? FileDesc as FileContext;
                string path = context?.FileName ?? "\\";
                _logger.LogDebug("🧮 SetFileSize: Path='{Path}', NewSize={NewSize}, SetAllocation={SetAllocation}", path, NewSize, SetAllocationSize);

                // The upload limit is checked only for a real positive end-of-file on a
                // non-temporary path with a context. Allocation requests, truncation to zero and
                // temporary files bypass it. With a 100 MB limit, a NewSize of 150 MB is rejected
                // before any state changes.
                if (context != null && !SetAllocationSize && NewSize > 0 &&
                    !TemporaryFileDetector.IsTemporaryFile(path) && IsOverUploadLimit((long)NewSize))
                {
                    _logger.LogWarning("SetFileSize: {Path} размер {Size:N0} > лимит {Max:N0} → STATUS_FILE_TOO_LARGE",
                        path, NewSize, _fileSystemHandler.MaxUploadFileSizeBytes);
                    FileInfo = default;
                    return STATUS_FILE_TOO_LARGE;
                }

                if (path != "\\")
                {
                    // Drops the cached metadata so the next query does not report the old size.
                    _l0MetadataCache.TryRemove(path, out _);
                }

                var fileInfo = BuildFileInfoSnapshot(context, path);

                if (context != null)
                {
                    if (TemporaryFileDetector.IsTemporaryFile(path))
                    {
                        // Creates the local buffer if it is missing. Capacity can grow, but Length
                        // can only shrink: with Length 1000, a NewSize of 4096 reserves at least
                        // 4096 bytes and keeps Length at 1000, while a NewSize of 500 cuts Length
                        // to 500.
                        var tempBuffer = _localFileData.GetOrAdd(path, _ => new TempFileBuffer(0));
                        if (!SetAllocationSize && NewSize > 0)
                        {
                            tempBuffer.EnsureCapacity((long)NewSize);
                            _logger.LogDebug("⚡ SetFileSize: Pre-allocated {Size:N0} байт для temp-файла {Path} (Capacity={Capacity:N0})",
                                NewSize, path, tempBuffer.Buffer.Length);
                        }
                        if (!SetAllocationSize)
                        {
                            tempBuffer.Length = Math.Min(tempBuffer.Length, (long)NewSize);
                        }
                    }

                    if (!SetAllocationSize && !TemporaryFileDetector.IsTemporaryFile(path))
                    {
                        // The old size comes from the snapshot taken before this call's changes,
                        // so a shrink is detected against the size the file had before.
                        ulong oldSize = fileInfo.FileSize;
                        if (NewSize < oldSize)
                        {
                            // Tells the handler the file was cut, so bytes past the new end are
                            // not kept on upload.
                            _fileSystemHandler.MarkTruncate(path);
                            _logger.LogDebug("⚡ SetFileSize: Truncate {Path}: {Old:N0} → {New:N0} (MarkTruncate)", path, oldSize, NewSize);
                        }

                        if (NewSize > 0)
                        {
                            _expectedFileSizes[path] = (long)NewSize;
                            _fileSystemHandler.SetExpectedFileSize(path, (long)NewSize);
                            int optimalBufferSize = GetOptimalBufferSize((long)NewSize);
                            _logger.LogDebug("⚡ SetFileSize: Запомнили ожидаемый размер {Size:N0} байт для {Path}, оптимальный буфер: {Buffer:N0} байт",
                                NewSize, path, optimalBufferSize);

                            if (_writeBuffers.TryGetValue(path, out var writeBuffer) && writeBuffer != null)
                            {
                                // Reconciles buffered data with the new end. A buffer whose Offset
                                // is at or beyond NewSize is discarded unflushed; for example,
                                // Offset 8192 with NewSize 4096 drops it. In the other case the
                                // helper selects, its data length is cut so the tail past the end
                                // is never flushed.
                                var action = WriteBufferEofTruncateHelper.Decide(writeBuffer.Offset, writeBuffer.ActualDataLength, (long)NewSize);
                                if (action == WriteBufferEofTruncateHelper.Action.DropWithoutFlush)
                                {
                                    _writeBuffers.TryRemove(path, out _);
                                    _logger.LogInformation("SetFileSize shrink: отбросили write-буфер {Path} без flush (offset={Offset:N0} >= NewSize={New:N0})",
                                        path, writeBuffer.Offset, NewSize);
                                }
                                else if (action == WriteBufferEofTruncateHelper.Action.TruncateLength)
                                {
                                    long truncatedLength = WriteBufferEofTruncateHelper.TruncatedActualDataLength(writeBuffer.Offset, (long)NewSize);
                                    _logger.LogInformation("SetFileSize shrink: усекли write-буфер {Path} ActualDataLength {Old:N0} → {New:N0} (не flush хвоста)",
                                        path, writeBuffer.ActualDataLength, truncatedLength);
                                    writeBuffer.ActualDataLength = truncatedLength;
                                }
                            }
                        }
                    }

                    if (SetAllocationSize)
                    {
                        // An allocation request never raises FileSize, but shrinking the
                        // allocation below the current size also clamps FileSize to it.
                        context.PendingAllocationSize = NewSize;
                        fileInfo.AllocationSize = NewSize;
                        if (fileInfo.FileSize > NewSize)
                        {
                            context.PendingFileSize = NewSize;
                            fileInfo.FileSize = NewSize;
                        }
                    }
                    else
                    {
                        context.PendingFileSize = NewSize;
                        fileInfo.FileSize = NewSize;
                        ulong alignedSize = AlignToAllocationUnit(NewSize);
                        // The staged allocation only grows: it is replaced only when it is missing
                        // or smaller than the aligned new size, so a later smaller SetFileSize
                        // keeps the larger reservation.
                        if (!context.PendingAllocationSize.HasValue || context.PendingAllocationSize.Value < alignedSize)
                        {
                            context.PendingAllocationSize = alignedSize;
                        }
                        fileInfo.AllocationSize = Math.Max(fileInfo.AllocationSize, context.PendingAllocationSize.GetValueOrDefault(alignedSize));
                    }

                    context.ApplyPendingMetadata(ref fileInfo);

                    // Truncation to zero produces no later Write, so an empty write buffer is
                    // ensured to carry the empty content to the server.
                    if (!SetAllocationSize && NewSize == 0 && !TemporaryFileDetector.IsTemporaryFile(path))
                    {
                        _logger.LogDebug("⚡ SetFileSize: Truncate до 0, создаём пустой буфер для отправки на сервер: {Path}", path);
                        _fileSystemHandler.MarkTruncate(path);
                        var emptyBuffer = _writeBuffers.GetOrAdd(path, _ => new WriteBuffer
                        {
                            Data = Array.Empty<byte>(),
                            Offset = 0,
                            LastWriteTime = DateTime.UtcNow,
                            ActualDataLength = 0
                        });
                        // GetOrAdd can return an existing buffer that still holds data, so every
                        // field is reset explicitly.
                        emptyBuffer.Data = Array.Empty<byte>();
                        emptyBuffer.ActualDataLength = 0;
                        emptyBuffer.Offset = 0;
                        emptyBuffer.LastWriteTime = DateTime.UtcNow;
                    }
                }
                else
                {
                    // Without a context, only the returned info is adjusted; nothing is staged or
                    // buffered.
                    _logger.LogDebug("🧮 SetFileSize: context == null");
                    if (SetAllocationSize)
                    {
                        fileInfo.AllocationSize = NewSize;
                        if (fileInfo.FileSize > NewSize)
                        {
                            fileInfo.FileSize = NewSize;
                        }
                    }
                    else
                    {
                        fileInfo.FileSize = NewSize;
                        fileInfo.AllocationSize = Math.Max(fileInfo.AllocationSize, AlignToAllocationUnit(NewSize));
                    }
                }

                FileInfo = fileInfo;
                _logger.LogDebug("✅ SetFileSize: ВОЗВРАТ - FileSize={FileSize}, AllocationSize={AllocationSize}, Status=SUCCESS",
                    fileInfo.FileSize, fileInfo.AllocationSize);
                return STATUS_SUCCESS;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ SetFileSize: Ошибка обработки изменения размера файла");
                FileInfo = default;
                // Unlike the other callbacks here, failures are mapped to a specific NTSTATUS
                // rather than returned as a generic failure.
                return MapExceptionToNtStatus(ex);
            }
        }

        public override int SetDelete(object FileNode0, object FileDesc, string FileName, bool DeleteFile)
        {
            int processId = GetOperationProcessId();
            string processName = GetProcessNameById(processId);
            var context = FileNode0 as FileContext ?? FileDesc as FileContext;
            // For logging only, the path falls back to the passed name and then to "UNKNOWN".
            string path = context?.FileName ?? FileName ?? "UNKNOWN";

            _logger.LogDebug("🗑\uFE0F SetDelete ВЫЗВАН: Path='{Path}', DeleteFile={DeleteFile} из процесса {Process} (PID: {PID})",
                path, DeleteFile, processName, processId);

            try
            {
                // A delete request without a context is answered as not found.
                if (context == null)
                {
                    _logger.LogWarning("⚠\uFE0F SetDelete: Невалидный FileContext для '{Path}'", path);
                    return STATUS_OBJECT_NAME_NOT_FOUND;
                }

                // Only the flag on the context changes, and nothing is removed here. Passing false
                // clears an earlier mark, so a pending delete can be cancelled before the handle
                // closes.
                if (DeleteFile)
                {
                    context.IsMarkedForDeletion = true;
                    _logger.LogDebug("🗑\uFE0F SetDelete: Файл '{Path}' помечен для удаления", path);
                }
                else
                {
                    context.IsMarkedForDeletion = false;
                    _logger.LogDebug("🗑\uFE0F SetDelete: Пометка удаления снята для '{Path}'", path);
                }

                return STATUS_SUCCESS;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "💥 SetDelete ОШИБКА для '{Path}': {Message}", path, ex.Message);
                return STATUS_UNSUCCESSFUL;
            }
        }

        public override int Init(object Host0)
        {
            try
            {
                // Host0 must be a FileSystemHost; any other type throws InvalidCastException,
                // which the catch turns into STATUS_UNSUCCESSFUL.
                _Host = (Fsp.FileSystemHost)Host0;
                // 4096 × 8 gives the 32768-byte allocation unit that ALLOCATION_UNIT assumes.
                _Host.SectorSize = 4096;
                _Host.SectorsPerAllocationUnit = 8;
                _Host.VolumeCreationTime = (ulong)DateTime.Now.ToFileTimeUtc();
                // The creation time is in FILETIME units of 100 ns, so dividing by 10,000,000
                // gives seconds; that count is truncated to uint to form the serial number.
                _Host.VolumeSerialNumber = (uint)(_Host.VolumeCreationTime / 10000000);
                // Case-insensitive lookup with preserved names matches the OrdinalIgnoreCase path
                // maps above.
                _Host.CaseSensitiveSearch = false;
                _Host.CasePreservedNames = true;
                _Host.UnicodeOnDisk = true;
                _Host.PersistentAcls = false;
                _Host.ReparsePoints = false;
                _Host.ReparsePointsAccessCheck = false;
                _Host.NamedStreams = false;
                _Host.PostCleanupWhenModifiedOnly = true;
                _Host.PostDispositionWhenNecessaryOnly = true;
                _Host.PassQueryDirectoryFileName = false;
                _Host.ExtendedAttributes = true;
                _Host.WslFeatures = true;
                _Host.RejectIrpPriorToTransact0 = true;
                _Host.SupportsPosixUnlinkRename = true;
                // Lets the kernel reuse returned file info for 1000 ms before asking again.
                _Host.FileInfoTimeout = 1000;

                _logger.LogInformation("VFSOperations initialized successfully");
                return STATUS_SUCCESS;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize VFSOperations");
                return STATUS_UNSUCCESSFUL;
            }
        }

        public override int GetVolumeInfo(out VolumeInfo VolumeInfo)
        {
            try
            {
                VolumeInfo = default;
                // Total and free space are fixed figures, not measured from any storage.
                VolumeInfo.TotalSize = 100UL * 1024 * 1024 * 1024; // 100 ГБ
                VolumeInfo.FreeSize = 50UL * 1024 * 1024 * 1024;   // 50 ГБ
                VolumeInfo.SetVolumeLabel(VOLUME_LABEL);

                _logger.LogTrace("📊 GetVolumeInfo вызван: TotalSize={TotalSizeGB}GB, FreeSize={FreeSizeGB}GB, Label='{Label}'",
                    VolumeInfo.TotalSize / (1024UL * 1024 * 1024), VolumeInfo.FreeSize / (1024UL * 1024 * 1024), VOLUME_LABEL);
                return STATUS_SUCCESS;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get volume info");
                VolumeInfo = default;
                return STATUS_UNSUCCESSFUL;
            }
        }

        public override int SetVolumeLabel(string VolumeLabel, out VolumeInfo VolumeInfo)
        {
            try
            {
                _logger.LogDebug("Setting volume label to: {VolumeLabel}", VolumeLabel);
                // The requested label is not stored; the reply always reports VOLUME_LABEL.
                return GetVolumeInfo(out VolumeInfo);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to set volume label");
                VolumeInfo = default;
                return STATUS_UNSUCCESSFUL;
            }
        }

        public override int GetSecurityByName(string FileName, out uint FileAttributes, ref byte[] SecurityDescriptor)
        {
            try
            {
                FileAttributes = 0;
                _logger.LogTrace("🔍 GetSecurityByName called for: {FileName}", FileName);

                // The root is answered as a directory without any lookup.
                if (FileName == "\\")
                {
                    FileAttributes = (uint)System.IO.FileAttributes.Directory;
                    return STATUS_SUCCESS;
                }

                // Temporary paths never reach the server here; their answer depends only on
                // _localFileMetadata.
                if (TemporaryFileDetector.IsTemporaryFile(FileName))
                {
                    string category = TemporaryFileDetector.GetTemporaryFileCategory(FileName);
                    _logger.LogTrace("⚡ GetSecurityByName для временного файла [{Category}]: {FileName}", category, FileName);

                    if (_localFileMetadata.TryGetValue(FileName, out var localInfo))
                    {
                        FileAttributes = (uint)localInfo.Attributes;
                        _logger.LogTrace("✅ GetSecurityByName: ВОЗВРАТ - файл найден [{Category}], Attributes={Attributes:X}, Status=SUCCESS",
                            category, FileAttributes);
                        return STATUS_SUCCESS;
                    }

                    _logger.LogTrace("⚠\uFE0F GetSecurityByName: ВОЗВРАТ - файл не найден [{Category}], Status=OBJECT_NAME_NOT_FOUND", category);
                    return STATUS_OBJECT_NAME_NOT_FOUND;
                }

                // Blocks the WinFsp thread until the server replies. A fault inside the task
                // reaches the catch below and becomes STATUS_UNSUCCESSFUL.
                var serverInfo = Task.Run(async () => await _fileSystemHandler.GetFileInfoAsync(FileName)).Result;
                if (serverInfo == null)
                {
                    _logger.LogWarning("⚠\uFE0F GetSecurityByName: ВОЗВРАТ - файл не найден на сервере: {FileName}, Status=OBJECT_NAME_NOT_FOUND", FileName);
                    return STATUS_OBJECT_NAME_NOT_FOUND;
                }

                // SecurityDescriptor is left as passed on every path through this method; only the
                // attributes are filled in.
                FileAttributes = (uint)serverInfo.Attributes;
                _logger.LogTrace("✅ GetSecurityByName: ВОЗВРАТ - Attributes={Attributes:X}, Status=SUCCESS", FileAttributes);
                return STATUS_SUCCESS;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get security for: {FileName}", FileName);
                FileAttributes = 0;
                return STATUS_UNSUCCESSFUL;
            }
        }

        /// <summary>
        /// Builds the same descriptor from one fixed SDDL string for every name, so cached entries
        /// differ only in key and age.
        /// </summary>
        private byte[] GetCachedSecurityDescriptor(string fileName, bool isDirectory)
        {
            string cacheKey = $"{fileName}|{isDirectory}";

            if (_securityCache.TryGetValue(cacheKey, out var cached))
            {
                if (DateTime.UtcNow - cached.CacheTime < SECURITY_CACHE_TTL)
                {
                    _logger.LogTrace("⚡ Security Cache HIT для {FileName}", fileName);
                    return cached.Data;
                }

                // Expired entries are removed first, then rebuilt below with a new timestamp.
                _securityCache.TryRemove(cacheKey, out _);
                _logger.LogTrace("⏰ Security Cache EXPIRED для {FileName}", fileName);
            }

            var descriptor = new RawSecurityDescriptor("O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;FA;;;WD)S:P");
            byte[] descriptorBytes = new byte[descriptor.BinaryLength];
            descriptor.GetBinaryForm(descriptorBytes, 0);

            // TryAdd lets a concurrent caller's entry win; both produce identical bytes, so this
            // caller still returns a valid descriptor.
            _securityCache.TryAdd(cacheKey, (descriptorBytes, DateTime.UtcNow));
            _logger.LogTrace("💾 Security дескриптор (с SACL) сохранен в кэш для {FileName}", fileName);
            return descriptorBytes;
        }
    }
}
