/*
 * Stores labelled mail samples in an EF Core database, trains a multiclass text classifier on the
 * newest of them, and serves predictions from one shared prediction engine. At startup, LoadModel
 * counts the stored rows and loads a saved model file if there is one. AddTrainingSampleAsync
 * saves a sample, updates assignee statistics, then starts either a background sync or a
 * background retrain. Retraining runs through RetrainModelCoreAsync into TrainModelCore, which
 * swaps in the new engine, writes the model file and its metadata, and resets the sample counter.
 * One semaphore serialises use of the DbContext and another allows only one training at a time;
 * MlPaths resolves where the files live.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.ML;
using Microsoft.ML.Data;
using Microsoft.ML.Transforms;
using BrameLor.Wpf.Services.ML.Entities;

namespace BrameLor.Wpf.Services.ML;

/// <summary>
/// ML классификатор писем.
/// Обучающие данные хранятся в БД.
/// ML.NET модель пересоздаётся при обучении и в нормальной работе только загружается.
/// Использует MulticlassClassificationTrainer (SdcaMaximumEntropy) для multi-class classification.
/// </summary>
public class MailClassifierService : IMailClassifierService
{
    /// <summary>
    /// One context is shared by loading, training and engine creation; its fixed seed makes
    /// training on the same data repeatable.
    /// </summary>
    private readonly MLContext _mlContext;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly Microsoft.Extensions.Logging.ILogger<MailClassifierService> _logger;
    private readonly MailClassifierDbContext _dbContext;
    private readonly MlPaths _paths;
    /// <summary>
    /// Stays null until SetSyncService is called; while it is null, the sync steps are skipped and
    /// retraining depends only on the counters.
    /// </summary>
    private MlSyncService? _syncService;

    /// <summary>
    /// LoadModel and TrainModelCore replace the model and engine together; volatile makes a newly
    /// assigned reference visible to threads calling Predict.
    /// </summary>
    private volatile ITransformer? _model;
    private volatile PredictionEngine<MailTrainingData, MailPrediction>? _predictionEngine;
    /// <summary>
    /// Counts samples saved since the last successful training; TrainModelCore resets it to zero,
    /// and it is compared with RetrainAfterSamples.
    /// </summary>
    private int _samplesAfterLastTrain;
    private int _totalTrainingSamples;

    /// <summary>
    /// These settings are read from configuration each time they are used, and the defaults apply
    /// when a key is missing.
    /// </summary>
    private float ConfidenceThreshold =>
        _configuration.GetValue<float>("MailRegistration:ML:ConfidenceThreshold", 0.6f);
    private int RetrainAfterSamples =>
        _configuration.GetValue<int>("MailRegistration:ML:RetrainAfterSamples", 20);
    private int SlidingWindowSize =>
        _configuration.GetValue<int>("MailRegistration:ML:SlidingWindowSize", 2000);
    private int MinSamplesForTraining =>
        _configuration.GetValue<int>("MailRegistration:ML:MinSamplesForTraining", 50);

    /// <summary>Проверяет, готова ли ML-модель к предсказаниям.</summary>
    public bool IsModelReady => _predictionEngine != null;

    /// <summary>Общее количество обучающих записей в БД.</summary>
    public int TotalTrainingSamples => Volatile.Read(ref _totalTrainingSamples);

    /// <summary>Событие изменения статуса обучения модели.</summary>
    public event EventHandler<MlTrainingStatusEventArgs>? TrainingStatusChanged;

    // Блокировка для операций обучения — только одно обучение одновременно
    private readonly SemaphoreSlim _trainingSemaphore = new(1, 1);

    // Serialises access to the shared DbContext between sample saves and background training
    private readonly SemaphoreSlim _dbSemaphore = new(1, 1);

    /// <summary>
    /// The constructor loads nothing, so Predict returns null until LoadModel finds a model file or
    /// a training run completes.
    /// </summary>
    public MailClassifierService(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        Microsoft.Extensions.Logging.ILogger<MailClassifierService> logger,
        MailClassifierDbContext dbContext,
        MlPaths paths)
    {
        _mlContext = new MLContext(seed: 2026);
        _configuration = configuration;
        _logger = logger;
        _dbContext = dbContext;
        _paths = paths;
    }

    /// <summary>Установить сервис синхронизации (вызывается после создания).</summary>
    public void SetSyncService(MlSyncService syncService)
    {
        _syncService = syncService;
    }

    /// <summary>
    /// Загружает модель из файла при старте. Обучающие данные читаются из БД.
    /// </summary>
    public void LoadModel()
    {
        try
        {
            // Считаем записи в БД
            Interlocked.Exchange(ref _totalTrainingSamples, _dbContext.TrainingData.Count());

            // The model file is optional; without it the engine stays null until the first
            // training.
            if (File.Exists(_paths.ModelPath))
            {
                var model = _mlContext.Model.Load(_paths.ModelPath, out var modelSchema);
                _predictionEngine = _mlContext.Model.CreatePredictionEngine<MailTrainingData, MailPrediction>(model);
                _model = model;

                _logger.LogInformation(
                    "ML-модель загружена из {Path} (обучающих записей в БД: {Count})",
                    _paths.ModelPath, TotalTrainingSamples);
            }
            else
            {
                _logger.LogInformation(
                    "ML-модель не найдена. Обучающих записей в БД: {Count}, нужно минимум {Min} для обучения",
                    TotalTrainingSamples, MinSamplesForTraining);
            }
        }
        catch (Exception ex)
        {
            // The failure is only logged, so startup continues, and the service has no model if
            // the failure happened before the engine was assigned.
            _logger.LogError(ex, "Ошибка при загрузке ML-модели");
        }
    }

    /// <summary>
    /// Returns null when there is no model, when the scores are empty, when the best score is below
    /// the threshold, or when prediction throws. With a threshold of 0.6, scores [0.1, 0.55, 0.35]
    /// give 0.55 and return null, while [0.05, 0.8, 0.15] return the predicted label with 0.8.
    /// </summary>
    public (string Label, float Score)? Predict(string subject, string senderDomain, string bodyPreview)
    {
        // Copying the engine to a local variable means a concurrent retrain that swaps
        // _predictionEngine cannot change the instance between the null check and its use; the
        // lock is then taken on that same instance.
        var engine = _predictionEngine;
        if (engine == null) return null;

        try
        {
            var input = new MailTrainingData
            {
                Subject = subject ?? string.Empty,
                SenderDomain = senderDomain ?? string.Empty,
                BodyPreview = bodyPreview ?? string.Empty
            };

            // PredictionEngine is not thread-safe; this engine is shared, so calls on the same
            // instance are serialised by locking on it.
            MailPrediction prediction;
            lock (engine)
            {
                prediction = engine.Predict(input);
            }
            if (prediction.Score == null || prediction.Score.Length == 0)
                return null;

            // Score holds one value per class, so its maximum is the confidence of the label the
            // model chose.
            var confidence = prediction.Score.Max();
            if (confidence < ConfidenceThreshold)
            {
                _logger.LogDebug("ML-предсказание ниже порога: {Score:F2} < {Threshold:F2}",
                    confidence, ConfidenceThreshold);
                return null;
            }

            return (prediction.PredictedLabel, confidence);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка ML-предсказания");
            return null;
        }
    }

    /// <summary>Сохраняет обучающий пример в БД и при необходимости запускает переобучение.</summary>
    public async Task AddTrainingSampleAsync(
        string subject,
        string senderEmail,
        string senderDomain,
        string bodyPreview,
        string label,
        string? labelDisplayName = null)
    {
        try
        {
            // DbContext does not support concurrent use, so every database access in this class
            // takes this semaphore first.
            await _dbSemaphore.WaitAsync();
            try
            {
                _dbContext.TrainingData.Add(new TrainingRecord
                {
                    Subject = subject ?? string.Empty,
                    SenderEmail = senderEmail ?? string.Empty,
                    SenderDomain = senderDomain ?? string.Empty,
                    BodyPreview = bodyPreview,
                    Label = label,
                    LabelDisplayName = labelDisplayName,
                    CreatedAt = DateTime.UtcNow
                });

                await _dbContext.SaveChangesAsync();
            }
            finally
            {
                // The semaphore is released here because UpdateAssigneeStatsAsync takes it again,
                // and SemaphoreSlim is not reentrant.
                _dbSemaphore.Release();
            }

            // The counters move only after the save succeeded; if SaveChangesAsync throws, the
            // outer catch logs the error and nothing is counted.
            var newTotal = Interlocked.Increment(ref _totalTrainingSamples);
            var newSamples = Interlocked.Increment(ref _samplesAfterLastTrain);

            _logger.LogDebug(
                "Обучающий пример сохранён: Label={Label}, samples={Samples}/{Required}, total={Total}",
                label, newSamples, RetrainAfterSamples, newTotal);

            // Обновляем статистику выбора исполнителя
            await UpdateAssigneeStatsAsync(label, labelDisplayName);

            // Увеличиваем счётчик несинхронизированных записей
            _syncService?.IncrementUnsyncedCount();

            // ML Sync: проверяем, нужна ли синхронизация
            if (_syncService != null && _syncService.ShouldSync())
            {
                // When a sync is due, it takes precedence and no retrain starts on this call, but
                // the counter keeps its value, so a later sample can still trigger training.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _syncService.SyncAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "ML Sync: ошибка фоновой синхронизации");
                    }
                });
            }
            else if (newSamples >= RetrainAfterSamples && newTotal >= MinSamplesForTraining)
            {
                // With the defaults, the 20th new sample triggers training if the total is 60, but
                // not if it is 40, which is below the minimum of 50.
                RetrainModelInBackgroundAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при сохранении обучающего примера");
        }
    }

    /// <summary>Обновляет статистику выбора исполнителя.</summary>
    private async Task UpdateAssigneeStatsAsync(string label, string? displayName)
    {
        // Failures here are logged as warnings and not rethrown, so a failed statistics update
        // does not stop the rest of AddTrainingSampleAsync.
        await _dbSemaphore.WaitAsync();
        try
        {
            // The label serves as the lookup key, giving one statistics row per assignee.
            var existing = await _dbContext.AssigneeStats.FindAsync(label);

            if (existing != null)
            {
                existing.SelectionCount++;
                existing.LastSelectedAt = DateTime.UtcNow;
                // A null display name keeps the stored name, and a new row falls back to the
                // label.
                if (displayName != null)
                {
                    existing.DisplayName = displayName;
                }
            }
            else
            {
                _dbContext.AssigneeStats.Add(new AssigneeStatsRecord
                {
                    AssigneeKey = label,
                    DisplayName = displayName ?? label,
                    SelectionCount = 1,
                    LastSelectedAt = DateTime.UtcNow
                });
            }

            await _dbContext.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка при обновлении статистики выбора");
        }
        finally
        {
            _dbSemaphore.Release();
        }
    }

    /// <summary>Фоновое переобучение с защитой от параллельных запусков.</summary>
    private async Task RetrainModelInBackgroundAsync()
    {
        // A zero timeout only tries the semaphore; if a training is already running, this trigger
        // is dropped, and because the counter is not reset the next sample tries again.
        if (!await _trainingSemaphore.WaitAsync(0))
        {
            _logger.LogDebug("ML: Переобучение уже выполняется, пропускаем");
            return;
        }

        // The semaphore is released inside the task, so it stays held for the whole training
        // rather than just until the task starts.
        _ = Task.Run(async () =>
        {
            try
            {
                await RetrainModelCoreAsync();
            }
            finally
            {
                _trainingSemaphore.Release();
            }
        });
    }

    /// <summary>Публичный метод переобучения.</summary>
    public async Task RetrainModelAsync()
    {
        // Unlike the background path, this waits for any running training to finish and then
        // trains.
        await _trainingSemaphore.WaitAsync();
        try
        {
            await RetrainModelCoreAsync();
        }
        finally
        {
            _trainingSemaphore.Release();
        }
    }

    /// <summary>Переобучает модель на напрямую переданных данных (без обращения к БД).</summary>
    public async Task<int> RetrainOnDataAsync(IReadOnlyList<MailTrainingData> trainingData)
    {
        // No minimum-sample check is made and no status events are raised; exceptions from
        // training reach the caller after the semaphore is released.
        await _trainingSemaphore.WaitAsync();
        try
        {
            return TrainModelCore(trainingData);
        }
        finally
        {
            _trainingSemaphore.Release();
        }
    }

    /// <summary>Основная логика переобучения: читает данные из БД, обучает, сохраняет.</summary>
    private async Task RetrainModelCoreAsync()
    {
        var sw = Stopwatch.StartNew();
        try
        {
            int totalCount;
            await _dbSemaphore.WaitAsync();
            try
            {
                // The semaphore is released between the count and the window load so that sample
                // saves can continue, which is why the window size is checked again after loading.
                totalCount = await _dbContext.TrainingData.CountAsync();
            }
            finally
            {
                _dbSemaphore.Release();
            }

            if (totalCount < MinSamplesForTraining)
            {
                _logger.LogInformation(
                    "ML: Недостаточно данных для обучения ({Count} < {Min})", totalCount, MinSamplesForTraining);
                return;
            }

            _logger.LogInformation(
                "ML: Начало переобучения (всего записей: {Total}, окно: {Window})...",
                totalCount, SlidingWindowSize);

            // For a background retrain this event is raised on a thread-pool thread, so handlers
            // must switch to the thread they need themselves.
            TrainingStatusChanged?.Invoke(this, new MlTrainingStatusEventArgs
            {
                IsTraining = true,
                Message = $"ML: Переобучение модели ({totalCount} записей, окно {SlidingWindowSize})..."
            });

            // Берём последние SlidingWindowSize записей
            List<MailTrainingData> recentRecords;
            await _dbSemaphore.WaitAsync();
            try
            {
                // Records are taken newest first; with 2500 stored and a window of 2000, the 500
                // oldest are left out. SenderEmail is not used as a feature.
                recentRecords = await _dbContext.TrainingData
                    .OrderByDescending(t => t.CreatedAt)
                    .Take(SlidingWindowSize)
                    .Select(t => new MailTrainingData
                    {
                        Subject = t.Subject,
                        SenderDomain = t.SenderDomain,
                        BodyPreview = t.BodyPreview ?? string.Empty,
                        Label = t.Label
                    })
                    .ToListAsync();
            }
            finally
            {
                _dbSemaphore.Release();
            }

            // This check also applies when the window is smaller than the minimum, for example a
            // window of 30 with a minimum of 50.
            if (recentRecords.Count < MinSamplesForTraining)
            {
                _logger.LogWarning("ML: После загрузки окна записей меньше минимума: {Count}", recentRecords.Count);
                return;
            }

            var trainedCount = TrainModelCore(recentRecords);

            sw.Stop();
            _logger.LogInformation(
                "ML-модель переобучена за {ElapsedMs}ms на {Count} записях, сохранена в {Path}",
                sw.ElapsedMilliseconds, trainedCount, _paths.ModelPath);

            TrainingStatusChanged?.Invoke(this, new MlTrainingStatusEventArgs
            {
                IsTraining = false,
                Message = $"ML: Модель обучена за {sw.ElapsedMilliseconds}мс на {trainedCount} записях"
            });
        }
        catch (Exception ex)
        {
            // The error is logged and the end of training is still signalled;
            // _samplesAfterLastTrain is not reset, so later samples keep triggering retraining.
            sw.Stop();
            _logger.LogError(ex, "Ошибка при переобучении ML-модели (после {ElapsedMs}ms)", sw.ElapsedMilliseconds);

            TrainingStatusChanged?.Invoke(this, new MlTrainingStatusEventArgs
            {
                IsTraining = false,
                Message = "ML: Ошибка переобучения модели"
            });
        }
    }

    /// <summary>
    /// Обучает ML-модель на переданной коллекции записей.
    /// Используется и для переобучения из БД, и для переобучения на внешних данных.
    /// </summary>
    private int TrainModelCore(IReadOnlyList<MailTrainingData> trainingRecords)
    {
        // The caller must hold _trainingSemaphore, because this method replaces the shared model,
        // engine and files.
        var dataView = _mlContext.Data.LoadFromEnumerable(trainingRecords);

        // Subject and body are featurized separately and the domain is one-hot encoded, then all
        // three are joined into Features. The string Label becomes a key for the trainer, and the
        // predicted key is mapped back to a string for PredictedLabel.
        var pipeline = _mlContext.Transforms.Text.FeaturizeText("SubjectFeatures", "Subject")
            .Append(_mlContext.Transforms.Text.FeaturizeText("BodyFeatures", "BodyPreview"))
            .Append(_mlContext.Transforms.Categorical.OneHotEncoding(
                "DomainFeatures", "SenderDomain", OneHotEncodingEstimator.OutputKind.Indicator))
            .Append(_mlContext.Transforms.Concatenate("Features",
                "SubjectFeatures", "BodyFeatures", "DomainFeatures"))
            .Append(_mlContext.Transforms.Conversion.MapValueToKey("Label"))
            .Append(_mlContext.MulticlassClassification.Trainers.SdcaMaximumEntropy(
                labelColumnName: "Label",
                featureColumnName: "Features"))
            .Append(_mlContext.Transforms.Conversion.MapKeyToValue("PredictedLabel"));

        var newModel = pipeline.Fit(dataView);

        var newEngine = _mlContext.Model.CreatePredictionEngine<MailTrainingData, MailPrediction>(newModel);
        // The engine is swapped before the file is written; if Save throws, the new engine is
        // already serving predictions while the file keeps the previous model and the counter is
        // not reset.
        _predictionEngine = newEngine;
        _model = newModel;

        _mlContext.Model.Save(newModel, dataView.Schema, _paths.ModelPath);
        SaveModelMetadata(trainingRecords.Count);
        // Reset only after the model and its metadata have been written.
        Interlocked.Exchange(ref _samplesAfterLastTrain, 0);

        return trainingRecords.Count;
    }

    /// <summary>
    /// Records the number of training records, timestamps and a lowercase hex SHA-256 of the saved
    /// model file; the hash stays empty if the file does not exist, and any failure is only logged.
    /// </summary>
    private void SaveModelMetadata(int trainingRecordCount)
    {
        try
        {
            var modelHash = string.Empty;
            if (File.Exists(_paths.ModelPath))
            {
                using var fileStream = File.OpenRead(_paths.ModelPath);
                modelHash = Convert.ToHexString(SHA256.HashData(fileStream)).ToLowerInvariant();
            }

            // Both timestamps take the current UTC time when the metadata is written.
            var metadata = new ModelMetadataLocal
            {
                TrainingRecordCount = trainingRecordCount,
                TrainedAt = DateTime.UtcNow,
                LatestTrainingDataDate = DateTime.UtcNow,
                ModelHash = modelHash
            };

            metadata.Save(_paths.MetadataPath, _logger);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ML: Не удалось сохранить метаданные модели");
        }
    }
}

/// <summary>
/// Serves as the input row for both training and prediction; the property names must match the
/// column names used in the pipeline, and Label is left empty when predicting.
/// </summary>
public class MailTrainingData
{
    public string Subject { get; set; } = string.Empty;
    public string SenderDomain { get; set; } = string.Empty;
    public string BodyPreview { get; set; } = string.Empty;

    [ColumnName("Label")]
    public string Label { get; set; } = string.Empty;
}

/// <summary>
/// PredictedLabel comes from the final MapKeyToValue step, and Score has one value per class
/// produced by the trainer.
/// </summary>
public class MailPrediction
{
    [ColumnName("PredictedLabel")]
    public string PredictedLabel { get; set; } = string.Empty;

    [ColumnName("Score")]
    public float[] Score { get; set; } = Array.Empty<float>();
}

/// <summary>Пути к данным ML (модель ML.NET). БД управляется через EF Core.</summary>
public class MlPaths
{
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

    public MlPaths(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// The directory is created on every access, so ModelPath and MetadataPath always point into an
    /// existing folder; CreateDirectory does nothing when it already exists.
    /// </summary>
    public string DataDirectory
    {
        get
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrameLor");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public string ModelPath
    {
        get
        {
            // Path.Combine returns the configured value unchanged when it is an absolute path, so
            // a rooted ModelPath bypasses the data directory.
            var modelFile = _configuration["MailRegistration:ML:ModelPath"] ?? "mail_classifier.zip";
            return Path.Combine(DataDirectory, modelFile);
        }
    }

    /// <summary>Путь к JSON-файлу с метаданными модели.</summary>
    public string MetadataPath => Path.Combine(DataDirectory, "model_metadata.json");
}
