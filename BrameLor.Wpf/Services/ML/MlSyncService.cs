/*
 * Keeps a local mail classifier model in step with a server. Unsynced labelled training records
 * from the local database go up in batches, and the server's model metadata decides the next step:
 * download the server model, or train on server data and upload the result. Both public sync entry
 * points first push records, then compare metadata. They share one static semaphore, so only one
 * of them runs at a time. A running count of unsynced records is kept in memory so callers can
 * decide cheaply when a sync is due.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using BrameLor.Wpf.Services.ML.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.Services.ML;

/// <summary>
/// Синхронизация ML-модели с сервером + серверное дообучение.
///
/// Логика bootstrap:
/// 1. Отправить локальные записи на сервер
/// 2. GET /model/metadata
///    - Сервер пуст → тренируем локально → POST /model/upload
///    - Есть модель → сравниваем:
///      - Серверная лучше (или нет локальных метаданных) → скачиваем
///      - Локальная не хуже → тренируем локально → POST /model/upload
/// </summary>
public class MlSyncService : IMlSyncService
{
    private readonly HttpClient _httpClient;
    private readonly MailClassifierDbContext _dbContext;
    private readonly IMailClassifierService _classifierService;
    private readonly IConfiguration _configuration;
    private readonly ILogger<MlSyncService> _logger;
    private readonly MlPaths _paths;

    /// <summary>
    /// Cached number of local records not yet sent. It is read with Volatile.Read and written only
    /// through Interlocked, so callers on other threads see a current value without locking.
    /// </summary>
    private int _unsyncedCount;
    /// <summary>
    /// Allows one sync at a time; a second caller does not wait but returns at once. Static, as the
    /// service is a typed HTTP client and each resolve gets an instance of its own.
    /// </summary>
    private static readonly SemaphoreSlim _syncSemaphore = new(1, 1);

    // ─── DTO ───────────────────────────────────────────────────────────

    private record TrainingRecordBatchDto
    {
        public string Subject { get; init; } = string.Empty;
        public string SenderEmail { get; init; } = string.Empty;
        public string? SenderDomain { get; init; }
        public string? BodyPreview { get; init; }
        public string Label { get; init; } = string.Empty;
        public string? LabelDisplayName { get; init; }
        public DateTime CreatedAt { get; init; }
    }

    /// <summary>
    /// Filled from the metadata endpoint's JSON. ModelHash is later compared with the hash of the
    /// downloaded file.
    /// </summary>
    private record ServerModelMetadata
    {
        public long Id { get; init; }
        public int TrainingRecordCount { get; init; }
        public DateTime TrainedAt { get; init; }
        public DateTime LatestTrainingDataDate { get; init; }
        public string ModelHash { get; init; } = string.Empty;
        public long ModelSizeBytes { get; init; }
    }

    /// <summary>
    /// Response of the training-data endpoint. Records is null when the JSON omits the field, which
    /// the training path treats as too little data.
    /// </summary>
    private record TrainingDataResult
    {
        public TrainingRecordBatchDto[]? Records { get; init; }
        public int TotalCount { get; init; }
    }

    public int UnsyncedCount => Volatile.Read(ref _unsyncedCount);

    /// <summary>
    /// Read on every access, so a configuration reload takes effect without rebuilding the service.
    /// </summary>
    private int BatchSize =>
        _configuration.GetValue("MailRegistration:ML:Sync:BatchSize", 20);

    private bool SyncEnabled =>
        _configuration.GetValue("MailRegistration:ML:Sync:Enabled", true);

    public event EventHandler<MlSyncStatusEventArgs>? SyncStatusChanged;

    public MlSyncService(
        HttpClient httpClient,
        MailClassifierDbContext dbContext,
        IMailClassifierService classifierService,
        IConfiguration configuration,
        ILogger<MlSyncService> logger,
        MlPaths paths)
    {
        _httpClient = httpClient;
        _dbContext = dbContext;
        _classifierService = classifierService;
        _configuration = configuration;
        _logger = logger;
        _paths = paths;

        // Seeds the counter from the database so ShouldSync works before the first sync.
        try
        {
            var unsynced = _dbContext.TrainingData
                .Count(r => !r.IsSyncedToServer);
            Interlocked.Exchange(ref _unsyncedCount, unsynced);
        }
        catch
        {
            Interlocked.Exchange(ref _unsyncedCount, 0);
        }
    }

    /// <summary>
    /// Основной метод синхронизации.
    /// Bootstrap: если сервер пуст — тренирует и загружает модель.
    /// </summary>
    public async Task SyncAsync()
    {
        if (!SyncEnabled) return;

        // A zero timeout makes WaitAsync return false at once when another sync holds the
        // semaphore, so overlapping calls are dropped, not queued.
        if (!await _syncSemaphore.WaitAsync(0))
        {
            return;
        }

        try
        {
            RaiseStatus(true, "ML: Синхронизация данных с сервером...");

            await SendUnsyncedRecordsAsync();

            var serverMeta = await GetServerModelMetadataAsync();

            // A 404 or a JSON null body both yield null here. The return skips the completion
            // status below, because TrainAndUploadModelAsync reports its own outcome.
            if (serverMeta == null)
            {
                await TrainAndUploadModelAsync();
                return;
            }

            var localMeta = ModelMetadataLocal.Load(_paths.MetadataPath, _logger);

            // Only the record count and latest data date are copied from the server metadata. Any
            // other field of this comparison object keeps its default, so the comparison can rest
            // only on these two.
            if (localMeta == null || localMeta.IsWorseThan(new ModelMetadataLocal
            {
                TrainingRecordCount = serverMeta.TrainingRecordCount,
                LatestTrainingDataDate = serverMeta.LatestTrainingDataDate
            }))
            {
                RaiseStatus(true, "ML: Скачивание модели с сервера...");
                await DownloadAndApplyModelAsync(serverMeta);
            }
            else
            {
                await TrainAndUploadModelAsync();
            }

            RaiseStatus(false, "ML: Синхронизация завершена");
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "ML Sync: сервер недоступен, работаем локально");
            RaiseStatus(false, "ML: Сервер недоступен, работаем локально");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ML Sync: ошибка синхронизации");
            RaiseStatus(false, "ML: Ошибка синхронизации");
        }
        finally
        {
            // Reached only after the semaphore was taken, since the early return sits before the
            // try block.
            _syncSemaphore.Release();
        }
    }

    /// <summary>
    /// Проверяет, есть ли на сервере модель лучше локальной, и скачивает её.
    /// </summary>
    public async Task<bool> CheckAndDownloadLatestModelAsync()
    {
        if (!SyncEnabled) return false;

        // Shares the sync semaphore, so it never overlaps a SyncAsync; while one runs this check
        // returns at once.
        if (!await _syncSemaphore.WaitAsync(0))
        {
            return false;
        }

        try
        {
            await SendUnsyncedRecordsAsync();

            var serverMeta = await GetServerModelMetadataAsync();
            if (serverMeta == null) return false;

            var localMeta = ModelMetadataLocal.Load(_paths.MetadataPath, _logger);

            if (localMeta == null || localMeta.IsWorseThan(new ModelMetadataLocal
            {
                TrainingRecordCount = serverMeta.TrainingRecordCount,
                LatestTrainingDataDate = serverMeta.LatestTrainingDataDate
            }))
            {
                RaiseStatus(true, "ML: Обновление ИИ-модели...");
                await DownloadAndApplyModelAsync(serverMeta);
                RaiseStatus(false, "ML: Модель обновлена с сервера");
                return true;
            }

            return false;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "ML Sync: сервер недоступен при проверке модели");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ML Sync: ошибка при проверке модели");
            return false;
        }
        finally
        {
            _syncSemaphore.Release();
        }
    }

    public void IncrementUnsyncedCount()
    {
        Interlocked.Increment(ref _unsyncedCount);
    }

    public bool ShouldSync()
    {
        // With the default batch size of 20, 19 pending records give false and 20 give true.
        return SyncEnabled && UnsyncedCount >= BatchSize;
    }

    // ─── Internal methods ──────────────────────────────────────────────

    private async Task SendUnsyncedRecordsAsync()
    {
        // Takes the oldest records first, at most 100 per call. With 250 pending, one sync sends
        // 100 and leaves 150 for later calls.
        var unsyncedRecords = await _dbContext.TrainingData
            .Where(r => !r.IsSyncedToServer)
            .OrderBy(r => r.CreatedAt)
            .Take(100)
            .ToListAsync();

        if (unsyncedRecords.Count == 0) return;

        var batch = unsyncedRecords.Select(r => new TrainingRecordBatchDto
        {
            Subject = r.Subject,
            SenderEmail = r.SenderEmail,
            SenderDomain = r.SenderDomain,
            BodyPreview = r.BodyPreview,
            Label = r.Label,
            LabelDisplayName = r.LabelDisplayName,
            CreatedAt = DateTime.SpecifyKind(r.CreatedAt, DateTimeKind.Utc)
        }).ToArray();

        var request = new
        {
            Records = batch,
            ClientId = GetClientId()
        };

        var response = await _httpClient.PostAsJsonAsync("api/ml/training-data/batch", request);
        // Records are flagged as synced only after the server accepted the batch. A failed POST
        // leaves them pending, and they are sent again next time.
        response.EnsureSuccessStatusCode();

        foreach (var record in unsyncedRecords)
        {
            record.IsSyncedToServer = true;
        }
        await _dbContext.SaveChangesAsync();

        // Recounts from the database instead of subtracting the batch size. This replaces any
        // increments made in the meantime with the real figure.
        var actualCount = await _dbContext.TrainingData
            .CountAsync(r => !r.IsSyncedToServer);
        Interlocked.Exchange(ref _unsyncedCount, actualCount);

        _logger.LogInformation("ML Sync: отправлено {Count} записей на сервер", unsyncedRecords.Count);
    }

    private async Task<ServerModelMetadata?> GetServerModelMetadataAsync()
    {
        var response = await _httpClient.GetAsync("api/ml/model/metadata");
        // 404 means the server holds no model and is mapped to null. Any other non-success status
        // throws.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ServerModelMetadata>();
    }

    private async Task DownloadAndApplyModelAsync(ServerModelMetadata serverMeta)
    {
        var response = await _httpClient.GetAsync("api/ml/model/download");
        response.EnsureSuccessStatusCode();

        // The download is written to a side file first, so the current model file stays intact
        // until the hash matches.
        var tempPath = _paths.ModelPath + ".tmp";
        // The write stream is disposed before hashing, so the file is complete when it is reopened
        // for reading.
        await using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
        {
            await response.Content.CopyToAsync(fileStream);
        }

        string downloadedHash;
        await using (var hashStream = File.OpenRead(tempPath))
        {
            var hashBytes = await SHA256.HashDataAsync(hashStream);
            downloadedHash = Convert.ToHexString(hashBytes);
        }

        // Convert.ToHexString produces uppercase, and models trained here store lowercase hashes,
        // hence the case-insensitive comparison.
        if (!string.Equals(downloadedHash, serverMeta.ModelHash, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(tempPath);
            throw new InvalidDataException("Хеш скачанной модели не совпадает с метаданными сервера");
        }

        // File.Move without its overwrite flag throws when the target exists, so the old model is
        // deleted first.
        if (File.Exists(_paths.ModelPath))
            File.Delete(_paths.ModelPath);

        File.Move(tempPath, _paths.ModelPath);

        var metadata = new ModelMetadataLocal
        {
            TrainingRecordCount = serverMeta.TrainingRecordCount,
            TrainedAt = serverMeta.TrainedAt,
            LatestTrainingDataDate = serverMeta.LatestTrainingDataDate,
            ModelHash = serverMeta.ModelHash
        };
        // Metadata is written only after the new model file is in place. The classifier then
        // reloads from disk.
        metadata.Save(_paths.MetadataPath, _logger);

        _classifierService.LoadModel();

        _logger.LogInformation(
            "ML Sync: модель скачана с сервера (Records={Count}, TrainedAt={TrainedAt:u})",
            serverMeta.TrainingRecordCount, serverMeta.TrainedAt);
    }

    private async Task TrainAndUploadModelAsync()
    {
        var countResponse = await _httpClient.GetAsync("api/ml/training-data/count");
        countResponse.EnsureSuccessStatusCode();
        var totalCount = await countResponse.Content.ReadFromJsonAsync<int>();

        // With the default of 50, a server count of 30 stops here without fetching or training.
        var minSamples = _configuration.GetValue("MailRegistration:ML:MinSamplesForTraining", 50);
        if (totalCount < minSamples)
        {
            _logger.LogInformation(
                "ML Sync: недостаточно данных на сервере ({Count} < {Min})",
                totalCount, minSamples);
            return;
        }

        RaiseStatus(true, $"ML: Скачивание выборки ({totalCount} записей)...");

        // Caps how many records are requested from the server, 2000 by default.
        var limit = _configuration.GetValue("MailRegistration:ML:SlidingWindowSize", 2000);
        var trainingDataResponse = await _httpClient.GetAsync($"api/ml/training-data?limit={limit}");
        trainingDataResponse.EnsureSuccessStatusCode();
        var result = await trainingDataResponse.Content.ReadFromJsonAsync<TrainingDataResult>();

        // Checked again on what actually arrived, since the returned array can be shorter than the
        // earlier count.
        if (result?.Records == null || result.Records.Length < minSamples)
        {
            _logger.LogWarning("ML Sync: получено недостаточно записей с сервера");
            return;
        }

        RaiseStatus(true, $"ML: Обучение модели на {result.Records.Length} серверных записях...");

        var samples = result.Records.Select(r => new MailTrainingData
        {
            Subject = r.Subject,
            SenderDomain = r.SenderDomain,
            BodyPreview = r.BodyPreview ?? string.Empty,
            Label = r.Label
        }).ToList();

        // The returned count, not the number of samples sent, becomes TrainingRecordCount in the
        // metadata. The classifier is expected to have written its model to ModelPath, which the
        // next check confirms.
        var trainedCount = await _classifierService.RetrainOnDataAsync(samples);

        if (!File.Exists(_paths.ModelPath))
        {
            _logger.LogWarning("ML Sync: после обучения файл модели не найден");
            return;
        }

        long modelSize;
        string modelHash;

        await using (var fs = File.OpenRead(_paths.ModelPath))
        {
            modelSize = fs.Length;
            var hashBytes = await SHA256.HashDataAsync(fs);
            // Stored in lowercase hex; the download path compares without regard to case.
            modelHash = Convert.ToHexString(hashBytes).ToLowerInvariant();
        }

        var latestDataDate = result.Records.Max(r => r.CreatedAt);

        var metadata = new ModelMetadataLocal
        {
            TrainingRecordCount = trainedCount,
            TrainedAt = DateTime.UtcNow,
            LatestTrainingDataDate = latestDataDate,
            ModelHash = modelHash
        };
        // Local metadata is saved before the upload, so the local model is described even when the
        // upload fails.
        metadata.Save(_paths.MetadataPath, _logger);

        await UploadModelToServerAsync(metadata, modelSize);

        RaiseStatus(false, $"ML: Модель обучена на {trainedCount} серверных записях и загружена на сервер");
    }

    /// <summary>
    /// Catches every exception itself, so a failed upload never fails the surrounding sync.
    /// </summary>
    private async Task UploadModelToServerAsync(ModelMetadataLocal metadata, long modelSize)
    {
        try
        {
            using var content = new MultipartFormDataContent();
            await using var modelStream = File.OpenRead(_paths.ModelPath);
            var streamContent = new StreamContent(modelStream);
            streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
            content.Add(streamContent, "modelFile", "mail_classifier.zip");
            content.Add(new StringContent(metadata.TrainingRecordCount.ToString()), "trainingRecordCount");
            // The "O" format keeps the full round-trip precision and the DateTime kind
            // information.
            content.Add(new StringContent(metadata.TrainedAt.ToString("O")), "trainedAt");
            content.Add(new StringContent(metadata.LatestTrainingDataDate.ToString("O")), "latestTrainingDataDate");
            // An empty string is sent when no client id is configured.
            content.Add(new StringContent(GetClientId() ?? ""), "sourceClientId");

            var response = await _httpClient.PostAsync("api/ml/model/upload", content);

            // 409 means the server refused the model as not better than its own. This is logged as
            // information, not as a failure.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                _logger.LogInformation("ML Sync: модель не принята сервером (текущая серверная не хуже)");
                return;
            }

            response.EnsureSuccessStatusCode();
            _logger.LogInformation(
                "ML Sync: модель загружена на сервер (Records={Count}, Hash={Hash})",
                metadata.TrainingRecordCount, metadata.ModelHash[..Math.Min(8, metadata.ModelHash.Length)]);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ML Sync: ошибка при загрузке модели на сервер");
        }
    }

    /// <summary>
    /// Returns null when the key is absent from configuration.
    /// </summary>
    private string? GetClientId() => _configuration["DeviceInstance:ClientInstanceId"];

    private void RaiseStatus(bool isSyncing, string message)
    {
        // Handlers run synchronously on whichever thread raised the status.
        SyncStatusChanged?.Invoke(this, new MlSyncStatusEventArgs
        {
            IsSyncing = isSyncing,
            Message = message
        });
    }
}
