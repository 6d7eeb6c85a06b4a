/*
 * Chooses between full transfer and delta sync for a file by comparing predicted transfer times,
 * and keeps refining the timing model behind that prediction. DetermineSyncMethodAsync reads
 * network quality, applies per-network small-file thresholds, then compares T_full with T_delta
 * taken from a shared DeltaPatchTimeModel. Every decision, and every result passed to
 * RecordSyncResult, goes into a capped history that starts AdaptStrategyAsync in the background
 * once enough new records arrive. BenchmarkDeltaPatchingAsync calibrates the same model by timing
 * Octodiff. History and model are saved as JSON under local application data and reloaded in the
 * constructor, with separate locks for history, model and threshold cache.
 */
using BrameLor.Wpf.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

using System.IO;

namespace BrameLor.Wpf.Services.VFS
{
    /// <summary>
    /// Адаптивный детектор типа синхронизации на основе текущих сетевых условий
    /// </summary>
    public class AdaptiveSyncStrategy : IAdaptiveSyncStrategy
    {
        /// <summary>
        /// Injected collaborators: the network service supplies bandwidth, latency, type and
        /// quality score, and the configuration supplies thresholds, the adaptation batch size and
        /// the benchmark TTL.
        /// </summary>
        private readonly INetworkDetectionService _networkService;
        private readonly IConfiguration _configuration;
        private readonly ILogger<AdaptiveSyncStrategy> _logger;
        private readonly IDebugConsoleService _debugConsoleService;

        // Кэширование и мьютексы для потокобезопасности
        private readonly Dictionary<NetworkType, SyncThresholds> _networkThresholds;
        /// <summary>
        /// A one-entry cache: the thresholds for the most recently seen network type, read and
        /// written only under _thresholdsLock.
        /// </summary>
        private SyncThresholds? _cachedThresholds;
        private NetworkType? _cachedNetworkType;

        /// <summary>
        /// History count at the last adaptation; adaptation runs again only once the count reaches
        /// this value plus MinimumRecordsForAdaptation. When old records are trimmed, it is lowered
        /// by the same amount so the gap stays correct.
        /// </summary>
        private int _lastAdaptationRecordCount;
        /// <summary>
        /// Shared between decision recording, adaptation and background saves, so every access goes
        /// through _historyLock.
        /// </summary>
        private readonly List<SyncDecisionMetric> _performanceHistory = new();
        private readonly string _historyFilePath;
        private readonly string _modelFilePath;
        private readonly object _historyLock = new();

        /// <summary>
        /// Default model used until a saved model or a benchmark replaces it; CalibratedAt =
        /// DateTime.MinValue marks it as uncalibrated, which makes DetermineSyncMethodAsync choose
        /// DeltaSync optimistically.
        /// </summary>
        private DeltaPatchTimeModel _deltaPatchModel = new() { InterceptMs = 50, SlopeMsPerMB = 200, CalibratedAt = DateTime.MinValue, AvgPatchRatio = 0.3 };
        /// <summary>
        /// Every write assigns a new model instance under this lock, so readers copy the reference
        /// inside the lock and then use that snapshot outside it.
        /// </summary>
        private readonly object _modelLock = new();
        private readonly object _thresholdsLock = new();

        public AdaptiveSyncStrategy(
            INetworkDetectionService networkService,
            IConfiguration configuration,
            ILogger<AdaptiveSyncStrategy> logger,
            IDebugConsoleService debugConsoleService)
        {
            // _configuration must be assigned before InitializeNetworkThresholds runs, because the
            // threshold table reads its values from configuration.
            _networkService = networkService;
            _configuration = configuration;
            _logger = logger;
            _debugConsoleService = debugConsoleService;

            // Инициализация порогов для различных типов сети
            _networkThresholds = InitializeNetworkThresholds();

            // Подготовка файла истории
            var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrameLor");
            // Creates the folder if needed; both JSON paths below point into it, and they must be
            // set before the Load calls that read them.
            Directory.CreateDirectory(appData);
            _historyFilePath = Path.Combine(appData, "adaptive_sync_history.json");

            // Подготовка файла модели T(S)
            _modelFilePath = Path.Combine(appData, "adaptive_sync_delta_model.json");

            // Загружаем историю и модель
            LoadPerformanceHistory();
            // History loads before the model; loading history also sets _lastAdaptationRecordCount
            // to the loaded count, so records restored at startup do not trigger an adaptation on
            // their own.
            LoadDeltaPatchModel();

            // The count and model are copied under their locks before logging, matching how every
            // other method reads shared state.
            int itemsCount;
            DeltaPatchTimeModel model;
            lock (_historyLock)
                itemsCount = _performanceHistory.Count;
            lock (_modelLock)
                model = _deltaPatchModel;

            _logger.LogInformation(
                "AdaptiveSyncStrategy: {ThresholdCount} типов сетей, {HistoryCount} записей истории, " +
                "T(S)={Intercept:F0}ms + {Slope:F0}ms/МБ, avgPatchRatio={Ratio:P0}, калибровка {CalibratedAt}",
                _networkThresholds.Count, itemsCount, model.InterceptMs, model.SlopeMsPerMB,
                model.AvgPatchRatio, model.CalibratedAt);

            _debugConsoleService.AddMessage(
                DebugMessageCategory.Info,
                $"Адаптивная стратегия: {itemsCount} записей, " +
                $"T(S)={model.InterceptMs:F0}+{model.SlopeMsPerMB:F0}*S мс, " +
                $"avgPatchRatio={model.AvgPatchRatio:P0}");
        }

        /// <summary>
        /// Определение оптимального метода синхронизации на основе T(S) меры
        ///
        /// Ключевая формула:
        ///   T_full = fileSize / bandwidth
        ///   T_delta = T_build(fileSize) + (fileSize * avgPatchRatio) / bandwidth
        ///
        /// T_build калибруется один раз при старте бенчмарком Octodiff.
        /// Адаптация — регрессия по истории записей.
        /// </summary>
        public async Task<SyncMethod> DetermineSyncMethodAsync(
            FileUpdateContext context,
            CancellationToken cancellationToken = default)
        {
            // Any failure, including cancellation from the network query, is logged and turns into
            // FullTransfer, so callers always get a method back.
            try
            {
                // Times only the decision itself (network query and arithmetic); the elapsed time
                // goes into the metric as DecisionTimeMs.
                var stopwatch = Stopwatch.StartNew();

                // Получаем текущее качество сети
                var networkQuality = await _networkService.GetNetworkQualityAsync(
                    forceRefresh: false,
                    cancellationToken: cancellationToken);

                // The network type selects the thresholds below and is stored in the metric for
                // later analysis.
                var networkType = networkQuality.NetworkType;

                // Получаем пороги для типа сети (с кэшированием)
                var thresholds = GetCachedThresholdsForNetwork(networkType);

                // Маленький файл — полная передача (оверхед delta не оправдан)
                if (context.FileSize <= thresholds.SmallFileSizeThreshold)
                {
                    // The comparison is inclusive: with the Mobile default of 1 MB, a file of
                    // exactly 1,048,576 bytes still goes as FullTransfer. This return and the next
                    // one happen before the metric is recorded, so these shortcuts never enter the
                    // history.
                    _logger.LogDebug(
                        "Маленький файл ({FileSize} <= {Threshold}), FullTransfer",
                        context.FileSize, thresholds.SmallFileSizeThreshold);
                    return SyncMethod.FullTransfer;
                }

                // Delta sync needs an earlier version of the file to diff against; without one
                // only a full transfer is possible.
                if (!context.HasCachedBase)
                {
                    _logger.LogDebug("Нет cached base для файла {FileSize}, FullTransfer", context.FileSize);
                    return SyncMethod.FullTransfer;
                }

                // Вычисляем пропускную способность и latency
                var bandwidthBps = Math.Max(1.0, networkQuality.BandwidthMbps * 1024 * 1024 / 8);
                // Latency is added to both estimates, so it cancels out in the comparison; it only
                // changes the absolute values that are logged.
                var latencySec = networkQuality.LatencyMs / 1000.0;

                // Модель T(S) — потокобезопасное чтение
                DeltaPatchTimeModel model;
                // The model can be replaced at any time by a background adaptation or a benchmark,
                // so a single snapshot is taken and all estimates below use it.
                lock (_modelLock)
                {
                    model = _deltaPatchModel;
                }

                // T_full = fileSize/bandwidth + latency
                var tFull = context.FileSize / bandwidthBps + latencySec;

                // T_delta = T_build(fileSize) + (fileSize * avgPatchRatio)/bandwidth + latency
                // predictBuildTimeMs возвращает мс, переводим в сек
                var tBuild = model.PredictBuildTimeMs(context.FileSize) / 1000.0;
                // With AvgPatchRatio 0.3 the same 20 MB file is expected to send a 6,291,456-byte
                // patch, 0.48 s at 100 Mbps; if the build estimate were 4 s, T_delta would be 4.48
                // s against T_full 1.6 s, and FullTransfer would win.
                var estimatedPatchBytes = context.FileSize * model.AvgPatchRatio;
                var tDelta = tBuild + estimatedPatchBytes / bandwidthBps + latencySec;

                stopwatch.Stop();

                SyncMethod method;
                // An uncalibrated model is not trusted for the comparison; DeltaSync is chosen so
                // that real delta results can later be recorded and fed to adaptation.
                if (model.CalibratedAt == DateTime.MinValue)
                {
                    // Cold start — нет калибровки, оптимистично выбираем DeltaSync
                    method = SyncMethod.DeltaSync;
                    _logger.LogDebug(
                        "Cold start (модель не откалибрована), оптимистично DeltaSync для {FileSize} байт",
                        context.FileSize);
                }
                else
                {
                    // A tie (tDelta equal to tFull) goes to FullTransfer.
                    method = tDelta < tFull ? SyncMethod.DeltaSync : SyncMethod.FullTransfer;
                    _logger.LogDebug(
                        "T(S) предсказание: T_full={TFull:F2}с, T_delta={TDelta:F2}с (build={TBuild:F2}с, patch~{PatchSize:N0}), выбор={Method}",
                        tFull, tDelta, tBuild, estimatedPatchBytes, method);
                }

                // Записываем метрику принятия решения
                RecordSyncDecisionInternal(new SyncDecisionMetric
                {
                    NetworkType = networkType,
                    FileSize = context.FileSize,
                    SelectedMethod = method,
                    ActualMethod = method,
                    DecisionTimeMs = (int)stopwatch.ElapsedMilliseconds,
                    NetworkQualityScore = networkQuality.QualityScore
                });

                _logger.LogInformation(
                    "Метод синхронизации: {Method} для {FileSize} байт, сеть {NetworkType} ({Bandwidth}Mbps)",
                    method, context.FileSize, networkType, networkQuality.BandwidthMbps);

                return method;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка DetermineSyncMethodAsync, fallback FullTransfer");
                return SyncMethod.FullTransfer;
            }
        }

        /// <summary>
        /// Получение рекомендаций по оптимизации
        /// </summary>
        public async Task<SyncOptimizationRecommendation> GetOptimizationRecommendationAsync(
            FileUpdateContext context,
            CancellationToken cancellationToken = default)
        {
            // On any failure a minimal recommendation is returned with FullTransfer and one
            // explanatory message; NetworkQuality is left unset in that case.
            try
            {
                var networkQuality = await _networkService.GetNetworkQualityAsync(
                    forceRefresh: false,
                    cancellationToken: cancellationToken);

                // The method is chosen through the full decision path, so this call also adds a
                // metric to the history.
                var optimalMethod = await DetermineSyncMethodAsync(context, cancellationToken);

                var bandwidthBytesPerSec = Math.Max(1.0, networkQuality.BandwidthMbps * 1024 * 1024 / 8);

                DeltaPatchTimeModel model;
                lock (_modelLock)
                {
                    model = _deltaPatchModel;
                }

                // Bytes expected on the wire: the patch estimate for delta, the whole file
                // otherwise. A 20 MB delta at ratio 0.3 gives 6,291,456 bytes.
                var transferBytes = optimalMethod == SyncMethod.DeltaSync
                    ? (long)(context.FileSize * model.AvgPatchRatio)
                    : context.FileSize;

                // In whole seconds, at least 1: 6,291,456 bytes at 13,107,200 B/s is 0.48 s, which
                // is reported as 1.
                var estimatedTransferTime = (int)Math.Max(1, transferBytes / bandwidthBytesPerSec);
                // The share of traffic saved compared with a full transfer; ratio 0.3 gives 0.7,
                // shown as 70% by the P0 format below.
                var bandwidthSavings = optimalMethod == SyncMethod.DeltaSync
                    ? Math.Max(0, 1.0 - model.AvgPatchRatio)
                    : 0;

                var recommendations = new List<string>();

                // Each check adds its own message, so one recommendation can hold several notes.
                if (networkQuality.QualityScore < 50)
                    recommendations.Add("Качество сети низкое. Рекомендуется проверить подключение к серверу.");

                if (networkQuality.NetworkType == NetworkType.Mobile)
                    recommendations.Add("Обнаружено мобильное подключение. Синхронизация может быть медленной.");

                if (optimalMethod == SyncMethod.DeltaSync)
                    recommendations.Add($"Дифференциальная синхронизация. Экономия трафика: {bandwidthSavings:P0}.");
                else
                    recommendations.Add("Полная передача файла.");

                // 100 * 1024 * 1024 is 104,857,600 bytes; only files larger than that get the
                // splitting note.
                if (context.FileSize > 100 * 1024 * 1024)
                    recommendations.Add("Большой файл. Рассмотрите возможность разбиения на части или сжатия.");

                return new SyncOptimizationRecommendation
                {
                    OptimalMethod = optimalMethod,
                    NetworkQuality = networkQuality,
                    EstimatedTransferTime = estimatedTransferTime,
                    BandwidthSavings = bandwidthSavings,
                    Recommendations = recommendations.ToArray()
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка при генерации рекомендаций");

                return new SyncOptimizationRecommendation
                {
                    OptimalMethod = SyncMethod.FullTransfer,
                    Recommendations = ["Используется метод по умолчанию из-за ошибки анализа"]
                };
            }
        }

        /// <summary>
        /// Адаптация T(S) модели на основе исторических данных регрессией.
        ///
        /// 1. Фильтруем delta-записи за 7 дней
        /// 2. buildMs = f(fileSize) — линейная регрессия (intercept + slope/MB)
        /// 3. avgPatchRatio = patchSize / fileSize (средний)
        /// 4. Сохраняем модель, отчитываемся пользователю
        /// </summary>
        public async Task AdaptStrategyAsync(CancellationToken cancellationToken = default)
        {
            // Errors are logged and not rethrown, because this method also runs unobserved from
            // background tasks.
            try
            {
                // Default 50: adaptation proceeds only after this many records have been added
                // since the last one.
                var minimumRecords = _configuration.GetValue("VFS:AdaptiveSync:MinimumRecordsForAdaptation", 50);

                int countNow;
                lock (_historyLock) countNow = _performanceHistory.Count;

                // Checked again here because the method can be called directly, not only from the
                // trigger in RecordSyncDecisionInternal.
                if (countNow < _lastAdaptationRecordCount + minimumRecords)
                {
                    _logger.LogDebug("Недостаточно записей для адаптации: {Current} < {NextThreshold}",
                        countNow, _lastAdaptationRecordCount + minimumRecords);
                    return;
                }

                _logger.LogInformation("Адаптация T(S) модели на основе {TotalRecords} записей", countNow);

                // Фильтруем delta-записи за последние 7 дней
                List<SyncDecisionMetric> deltaRecords;
                // The filter runs under the lock and copies results into a list, so the regression
                // below works on a stable snapshot while new metrics keep arriving.
                lock (_historyLock)
                {
                    var cutoff = DateTime.UtcNow.AddDays(-7);
                    // Only delta records with a measured build time and a positive size are useful
                    // for fitting; records made by DetermineSyncMethodAsync carry no build time
                    // unless it is set elsewhere, so in practice the fitting data comes from
                    // RecordSyncResult.
                    deltaRecords = _performanceHistory
                        .Where(m => m.Timestamp >= cutoff
                                    && m.ActualMethod == SyncMethod.DeltaSync
                                    && m.PatchBuildTimeMs > 0
                                    && m.FileSize > 0)
                        .ToList();
                }

                var changes = new List<string>();

                // Below 5 records the fit is skipped and the current model stays unchanged.
                if (deltaRecords.Count >= 5)
                {
                    // Линейная регрессия: buildMs = interceptMs + slopeMsPerMB * fileSizeMB
                    var regressionPoints = deltaRecords
                        .Select(r => (fileSizeMB: r.FileSize / (1024.0 * 1024.0),
                                      buildMs: (double)r.PatchBuildTimeMs))
                        .ToList();

                    var (newIntercept, newSlope) = FitLinearRegression(regressionPoints);

                    // avgPatchRatio из реальных данных: patchSize / fileSize
                    var ratios = deltaRecords
                        .Where(r => r.PatchSizeBytes > 0 && r.FileSize > 0)
                        .Select(r => (double)r.PatchSizeBytes / r.FileSize)
                        .ToList();

                    // The average ratio is clamped to [0.05, 0.95]; if no record has a patch size,
                    // 0.3 is used, the same value as the built-in default.
                    var newRatio = ratios.Count > 0
                        ? Math.Max(0.05, Math.Min(0.95, ratios.Average()))
                        : 0.3;

                    DeltaPatchTimeModel oldModel;
                    lock (_modelLock)
                    {
                        oldModel = _deltaPatchModel;
                        // A negative intercept or slope from a noisy fit is clamped to 0, so
                        // predicted build time does not decrease as file size grows.
                        _deltaPatchModel = new DeltaPatchTimeModel
                        {
                            InterceptMs = Math.Max(0, newIntercept),
                            SlopeMsPerMB = Math.Max(0, newSlope),
                            CalibratedAt = DateTime.UtcNow,
                            AvgPatchRatio = newRatio
                        };

                        changes.Add($"T(S): {oldModel.InterceptMs:F0}+{oldModel.SlopeMsPerMB:F0}*S " +
                                    $"-> {_deltaPatchModel.InterceptMs:F0}+{_deltaPatchModel.SlopeMsPerMB:F0}*S мс");
                        changes.Add($"avgPatchRatio: {oldModel.AvgPatchRatio:P0} -> {newRatio:P0}");
                    }

                    // Runs after the lock is released; SaveDeltaPatchModel takes the lock again to
                    // get its own snapshot.
                    SaveDeltaPatchModel();
                }
                else
                {
                    _logger.LogDebug("Недостаточно delta-записей для регрессии: {Count} < 5", deltaRecords.Count);
                }

                // Updated even when the fit was skipped, so the next attempt waits for another
                // full batch of records rather than retrying on every new metric.
                _lastAdaptationRecordCount = countNow;

                if (changes.Count > 0)
                {
                    var msg = string.Join("; ", changes);
                    _logger.LogInformation("Адаптация T(S) завершена: {Changes}", msg);
                    _debugConsoleService.AddMessage(
                        DebugMessageCategory.Info,
                        $"[VFS Адаптация] {msg}");
                }
                else
                {
                    _logger.LogInformation("Адаптация: модель T(S) не изменена (мало delta-записей)");
                    _debugConsoleService.AddMessage(
                        DebugMessageCategory.Info,
                        "[VFS Адаптация] Модель не изменена — мало delta-данных");
                }

                // History is saved after every adaptation, whatever the outcome; the method
                // otherwise completes synchronously, and the awaited completed task changes
                // nothing.
                SavePerformanceHistory();
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка адаптации T(S) модели");
            }
        }

        /// <summary>
        /// Бенчмарк Octodiff для калибровки модели T(S).
        /// Генерирует буферы 1/5/10 МБ и замеряет время SignatureBuilder + DeltaBuilder.
        /// Регрессия: intercept = T_min, slope = time/MB.
        /// </summary>
        public async Task BenchmarkDeltaPatchingAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // Default 180 minutes: a model calibrated more recently than this, whether by
                // benchmark, adaptation or loading from disk, is kept and the benchmark is
                // skipped.
                var cacheTtlMinutes = _configuration.GetValue("VFS:AdaptiveSync:DeltaModelCacheTtlMinutes", 180);

                DeltaPatchTimeModel existing;
                lock (_modelLock) existing = _deltaPatchModel;

                if (existing.CalibratedAt != DateTime.MinValue &&
                    (DateTime.UtcNow - existing.CalibratedAt).TotalMinutes < cacheTtlMinutes)
                {
                    _logger.LogDebug(
                        "Модель T(S) актуальна (калибровка {Ago:F0} мин назад), бенчмарк пропущен",
                        (DateTime.UtcNow - existing.CalibratedAt).TotalMinutes);
                    return;
                }

                _logger.LogInformation("Запуск бенчмарка Octodiff для калибровки T(S)...");
                _debugConsoleService.AddMessage(DebugMessageCategory.Info, "Бенчмарк Octodiff: калибровка T(S)...");

                // Lets the caller continue before the CPU-heavy work that follows, which runs
                // synchronously from here on.
                await Task.Yield();

                // Three sizes give the regression three points; with the usual timings the slope
                // is the extra cost per MB and the intercept is the fixed cost.
                var sizesMb = new[] { 1, 5, 10 };
                var points = new List<(double fileSizeMB, double buildMs)>();

                foreach (var mb in sizesMb)
                {
                    // Cancellation is checked only between sizes; one Octodiff build in progress
                    // is not interrupted.
                    cancellationToken.ThrowIfCancellationRequested();

                    var size = mb * 1024 * 1024;

                    var oldData = new byte[size];
                    // Random content keeps blocks from matching by chance, so the diff does
                    // realistic work.
                    System.Security.Cryptography.RandomNumberGenerator.Fill(oldData);

                    var newData = new byte[size];
                    // The new buffer is a copy in which every 10th byte is inverted, so 10% of the
                    // bytes change and the changes are spread evenly over the whole buffer.
                    Array.Copy(oldData, newData, size);
                    for (int i = 0; i < size; i += 10)
                        newData[i] ^= 0xFF;

                    var sw = Stopwatch.StartNew();
                    BuildOctodiffDelta(oldData, newData);
                    sw.Stop();

                    // Example fit: points (1, 100), (5, 300), (10, 550) give slope 50 ms/MB and
                    // intercept 50 ms.
                    points.Add((mb, sw.ElapsedMilliseconds));
                    _logger.LogDebug("Бенчмарк {Size}MB: {Time}мс", mb, sw.ElapsedMilliseconds);
                }

                var (intercept, slope) = FitLinearRegression(points);

                lock (_modelLock)
                {
                    // The ratio is taken from the current model, not from the earlier snapshot, so
                    // a ratio learned by adaptation while the benchmark ran is kept.
                    _deltaPatchModel = new DeltaPatchTimeModel
                    {
                        InterceptMs = Math.Max(0, intercept),
                        SlopeMsPerMB = Math.Max(0, slope),
                        CalibratedAt = DateTime.UtcNow,
                        AvgPatchRatio = _deltaPatchModel.AvgPatchRatio
                    };
                }

                SaveDeltaPatchModel();
                _logger.LogInformation("Бенчмарк завершен: T(S) = {Intercept:F0}мс + {Slope:F0}мс/МБ", intercept, slope);
                _debugConsoleService.AddMessage(
                    DebugMessageCategory.Info,
                    $"Бенчмарк Octodiff: T(S) = {intercept:F0} + {slope:F0}*S мс");
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves the previous model in place and unsaved changes are not
                // made.
                _logger.LogDebug("Бенчмарк Octodiff отменен");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Ошибка бенчмарка Octodiff, используем дефолтную модель T(S)");
            }
        }

        /// <summary>
        /// Запись фактического результата синхронизации
        /// </summary>
        public void RecordSyncResult(SyncDecisionMetric metric)
        {
            // Actual outcomes, such as patch size and build time, go into the same history as
            // decisions, so they count toward the adaptation threshold and are used in the next
            // regression.
            RecordSyncDecisionInternal(metric);
        }

        public double GetAvgPatchRatio()
        {
            // Read under the model lock because adaptation or the benchmark can replace the model
            // at any moment.
            lock (_modelLock)
            {
                return _deltaPatchModel.AvgPatchRatio;
            }
        }

        /// <summary>
        /// Получить текущую пропускную способность сети в байт/сек
        /// </summary>
        public async Task<double> GetBandwidthBytesPerSecAsync(CancellationToken cancellationToken = default)
        {
            var quality = await _networkService.GetNetworkQualityAsync(forceRefresh: false, cancellationToken);
            // Uses the same conversion and 1 B/s floor as the decision path, so callers can divide
            // by the result; 0 Mbps gives 1.0.
            return Math.Max(1.0, quality.BandwidthMbps * 1024 * 1024 / 8);
        }

        // ==================== Internal methods ====================

        /// <summary>
        /// Инициализация порогов для разных типов сети
        /// </summary>
        private Dictionary<NetworkType, SyncThresholds> InitializeNetworkThresholds()
        {
            // Each network type has its own small-file threshold, configurable per type, with
            // defaults from 50 MB for LocalGigabit down to 1 MB for Mobile. Only
            // SmallFileSizeThreshold is read in this class; the other flags are only stored.
            return new Dictionary<NetworkType, SyncThresholds>
            {
                [NetworkType.LocalGigabit] = new SyncThresholds
                {
                    SmallFileSizeThreshold = _configuration.GetValue("VFS:AdaptiveSync:LocalGigabit:SmallFileThreshold", 50 * 1024 * 1024),
                    FullTransferPreference = false,
                    CompressionEnabled = false
                },

                [NetworkType.LocalFast] = new SyncThresholds
                {
                    SmallFileSizeThreshold = _configuration.GetValue("VFS:AdaptiveSync:LocalFast:SmallFileThreshold", 20 * 1024 * 1024),
                    FullTransferPreference = false,
                    CompressionEnabled = false
                },

                [NetworkType.LocalStandard] = new SyncThresholds
                {
                    SmallFileSizeThreshold = _configuration.GetValue("VFS:AdaptiveSync:LocalStandard:SmallFileThreshold", 10 * 1024 * 1024),
                    FullTransferPreference = false,
                    CompressionEnabled = true
                },

                [NetworkType.Remote] = new SyncThresholds
                {
                    SmallFileSizeThreshold = _configuration.GetValue("VFS:AdaptiveSync:Remote:SmallFileThreshold", 5 * 1024 * 1024),
                    FullTransferPreference = false,
                    CompressionEnabled = true
                },

                [NetworkType.Mobile] = new SyncThresholds
                {
                    SmallFileSizeThreshold = _configuration.GetValue("VFS:AdaptiveSync:Mobile:SmallFileThreshold", 1 * 1024 * 1024),
                    FullTransferPreference = false,
                    CompressionEnabled = true
                }
            };
        }

        /// <summary>Получение кэшированных порогов (потокобезопасно)</summary>
        private SyncThresholds GetCachedThresholdsForNetwork(NetworkType networkType)
        {
            // Fast path: if the same network type is requested again, the cached thresholds are
            // returned without a dictionary lookup.
            lock (_thresholdsLock)
            {
                if (_cachedNetworkType == networkType && _cachedThresholds != null)
                    return _cachedThresholds;
            }

            // The dictionary is filled in the constructor and never changed afterward, so it is
            // read without a lock.
            if (!_networkThresholds.TryGetValue(networkType, out var result))
            {
                _logger.LogWarning("Неизвестный тип сети {NetworkType}, используем Remote", networkType);
                // An unknown type gets the Remote thresholds, and they are cached under that
                // unknown type, so the warning is logged only when the type changes.
                result = _networkThresholds[NetworkType.Remote];
            }

            lock (_thresholdsLock)
            {
                // Type and thresholds are written together under one lock, so a reader never sees
                // a type paired with another type's thresholds.
                _cachedNetworkType = networkType;
                _cachedThresholds = result;
            }

            return result;
        }

        /// <summary>Запись метрики принятия решения</summary>
        private void RecordSyncDecisionInternal(SyncDecisionMetric metric)
        {
            int count;
            lock (_historyLock)
            {
                // Adding, trimming and changing the counter happen in one critical section, so a
                // parallel AdaptStrategyAsync sees a consistent count and baseline.
                _performanceHistory.Add(metric);

                // The history is capped at 1000 by dropping the oldest records. With a baseline of
                // 1000 and a full list, each new record removes one and lowers the baseline by
                // one, so after 50 records the baseline is 950, the threshold is 1000 again and
                // adaptation runs.
                if (_performanceHistory.Count > 1000)
                {
                    var removed = _performanceHistory.Count - 1000;
                    _performanceHistory.RemoveRange(0, removed);
                    _lastAdaptationRecordCount = Math.Max(0, _lastAdaptationRecordCount - removed);
                }

                count = _performanceHistory.Count;
            }

            _logger.LogDebug(
                "Метрика записана: {NetworkType}, {FileSize} байт, selected={Selected}, actual={Actual} (всего: {Total})",
                metric.NetworkType, metric.FileSize, metric.SelectedMethod, metric.ActualMethod, count);

            // Every 10th record triggers a background save to disk without waiting for it;
            // SavePerformanceHistory handles its own errors.
            if (count % 10 == 0)
                _ = Task.Run(SavePerformanceHistory);

            var minimumRecords = _configuration.GetValue("VFS:AdaptiveSync:MinimumRecordsForAdaptation", 50);
            var threshold = _lastAdaptationRecordCount + minimumRecords;

            // Starts adaptation in the background without waiting for it. Several records that
            // reach the threshold before adaptation updates the baseline can each start a run, but
            // AdaptStrategyAsync checks the count again before doing anything.
            if (count >= threshold)
            {
                _logger.LogInformation("Порог адаптации ({Current} >= {Threshold}), запуск в фоне", count, threshold);
                _ = Task.Run(async () =>
                {
                    try { await AdaptStrategyAsync(CancellationToken.None); }
                    catch (Exception ex) { _logger.LogError(ex, "Ошибка автоматической адаптации"); }
                });
            }
        }

        /// <summary>
        /// Линейная регрессия методом наименьших квадратов: смещение + наклон по данным (x, y).
        /// </summary>
        private static (double intercept, double slope) FitLinearRegression(List<(double x, double y)> points)
        {
            // With no points, FirstOrDefault returns the default tuple, so the result is (0, 0);
            // with one point the line is flat at that point's y.
            if (points.Count < 2)
                return (points.FirstOrDefault().y, 0);

            var n = points.Count;
            var sumX = points.Sum(p => p.x);
            var sumY = points.Sum(p => p.y);
            var sumXY = points.Sum(p => p.x * p.y);
            var sumX2 = points.Sum(p => p.x * p.x);

            // The denominator is n times the spread of x; it is near zero when all x are equal,
            // and then the mean y with zero slope is returned instead of dividing.
            var denominator = n * sumX2 - sumX * sumX;
            if (Math.Abs(denominator) < 1e-10)
                return (sumY / n, 0);

            // Ordinary least squares: slope = (nΣxy − ΣxΣy) / (nΣx² − (Σx)²), and the intercept
            // makes the line pass through the mean of x and the mean of y.
            var slope = (n * sumXY - sumX * sumY) / denominator;
            var intercept = (sumY - slope * sumX) / n;

            return (intercept, slope);
        }

        /// <summary>
        /// Запускает Octodiff SignatureBuilder + DeltaBuilder для измерения времени построения патча.
        /// </summary>
        /// <returns>Размер дельты в байтах</returns>
        private static long BuildOctodiffDelta(byte[] oldData, byte[] newData)
        {
            // All four streams are in memory and disposed when the method returns, so a benchmark
            // run holds about twice the buffer size plus the signature and delta.
            using var oldStream = new MemoryStream(oldData);
            using var newStream = new MemoryStream(newData);
            using var sigStream = new MemoryStream();
            using var deltaStream = new MemoryStream();

            // Step 1: построить подпись по старому файлу
            var signatureBuilder = new Octodiff.Core.SignatureBuilder();
            signatureBuilder.Build(oldStream, new Octodiff.Core.SignatureWriter(sigStream));

            // Step 2: построить дельту
            sigStream.Position = 0;
            var deltaBuilder = new Octodiff.Core.DeltaBuilder();
            deltaBuilder.BuildDelta(
                newStream,
                new Octodiff.Core.SignatureReader(sigStream, new Octodiff.Diagnostics.NullProgressReporter()),
                new Octodiff.Core.BinaryDeltaWriter(deltaStream));

            // The delta's length in bytes; the benchmark uses only the elapsed time of this call.
            return deltaStream.Length;
        }

        // ==================== Persistence ====================

        private void LoadPerformanceHistory()
        {
            // A missing, unreadable or malformed file leaves the history empty and is only logged,
            // so the constructor does not fail.
            try
            {
                if (!File.Exists(_historyFilePath)) return;

                var json = File.ReadAllText(_historyFilePath);
                var metrics = System.Text.Json.JsonSerializer.Deserialize<List<SyncDecisionMetric>>(json);
                if (metrics == null || metrics.Count == 0) return;

                // Загружаем только записи не старше 14 дней
                var cutoff = DateTime.UtcNow.AddDays(-14);
                // Records older than 14 days are dropped on load; adaptation itself uses only the
                // last 7 days.
                var recent = metrics.Where(m => m.Timestamp >= cutoff).ToList();

                lock (_historyLock)
                {
                    _performanceHistory.AddRange(recent);
                    // The loaded count becomes the adaptation baseline, so only metrics recorded
                    // after startup count toward the next adaptation.
                    _lastAdaptationRecordCount = _performanceHistory.Count;
                }

                _logger.LogDebug("Загружено {Count} записей истории из {Path}", recent.Count, _historyFilePath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось загрузить историю из {Path}", _historyFilePath);
            }
        }

        private void SavePerformanceHistory()
        {
            try
            {
                List<SyncDecisionMetric> snapshot;
                lock (_historyLock)
                {
                    // Copies the list under the lock, so serialization and file I/O run without
                    // blocking threads that are recording metrics.
                    snapshot = _performanceHistory.ToList();
                }

                // Compact JSON, because the file can hold up to 1000 records. Background saves can
                // overlap; each one writes a complete snapshot of the whole file.
                var json = System.Text.Json.JsonSerializer.Serialize(snapshot, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = false
                });
                File.WriteAllText(_historyFilePath, json);
                _logger.LogDebug("Сохранено {Count} записей истории", snapshot.Count);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось сохранить историю в {Path}", _historyFilePath);
            }
        }

        private void LoadDeltaPatchModel()
        {
            try
            {
                // Without a saved file the built-in uncalibrated default stays, and the first
                // decisions run in cold-start mode.
                if (!File.Exists(_modelFilePath)) return;

                var json = File.ReadAllText(_modelFilePath);
                // A loaded model keeps its saved CalibratedAt, so the benchmark TTL check treats
                // it as calibrated at that time.
                var model = System.Text.Json.JsonSerializer.Deserialize<DeltaPatchTimeModel>(json);

                if (model != null)
                {
                    lock (_modelLock)
                    {
                        _deltaPatchModel = model;
                    }
                    _logger.LogDebug("Загружена модель T(S) из {Path}: {Intercept:F0}+{Slope:F0}*S мс, ratio={Ratio:P0}",
                        _modelFilePath, model.InterceptMs, model.SlopeMsPerMB, model.AvgPatchRatio);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось загрузить модель T(S) из {Path}", _modelFilePath);
            }
        }

        private void SaveDeltaPatchModel()
        {
            try
            {
                DeltaPatchTimeModel snapshot;
                lock (_modelLock)
                {
                    snapshot = _deltaPatchModel;
                }
                // Indented JSON, since this file holds a single small object.
                var json = System.Text.Json.JsonSerializer.Serialize(snapshot, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true
                });
                File.WriteAllText(_modelFilePath, json);
                _logger.LogDebug("Модель T(S) сохранена в {Path}", _modelFilePath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось сохранить модель T(S) в {Path}", _modelFilePath);
            }
        }
    }
}
