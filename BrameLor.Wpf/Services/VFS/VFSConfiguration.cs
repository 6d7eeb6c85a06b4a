using System;

namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Конфигурация адаптивной синхронизации
/// </summary>
public class SyncThresholds
{
    /// <summary>
    /// Порог размера файла для smart выбора (в байтах)
    /// </summary>
    public long SmallFileSizeThreshold { get; set; }

    /// <summary>
    /// Предпочитать полную передачу
    /// </summary>
    public bool FullTransferPreference { get; set; }

    /// <summary>
    /// Использовать компрессию для DeltaParallel пакетов
    /// </summary>
    public bool CompressionEnabled { get; set; }
}

/// <summary>
/// Результат анализа и рекомендация оптимизации синхронизации
/// </summary>
public class SyncOptimizationRecommendation
{
    /// <summary>
    /// Рекомендуемый метод синхронизации
    /// </summary>
    public SyncMethod OptimalMethod { get; set; }

    /// <summary>
    /// Текущее качество сети
    /// </summary>
    public NetworkQuality NetworkQuality { get; set; }

    /// <summary>
    /// Рекомендации по оптимизации
    /// </summary>
    public string[] Recommendations { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Оценка времени передачи в секундах
    /// </summary>
    public int EstimatedTransferTime { get; set; }

    /// <summary>
    /// Расчетная экономия трафика
    /// </summary>
    public double BandwidthSavings { get; set; }
}

/// <summary>
/// Метрика для анализа решений синхронизации
/// </summary>
public class SyncDecisionMetric
{
    /// <summary>
    /// Время выбора
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Тип сети
    /// </summary>
    public NetworkType NetworkType { get; set; }

    /// <summary>
    /// Размер файла
    /// </summary>
    public long FileSize { get; set; }

    /// <summary>
    /// Выбранный метод
    /// </summary>
    public SyncMethod SelectedMethod { get; set; }

    /// <summary>
    /// Фактический метод (может отличаться из-за ошибок)
    /// </summary>
    public SyncMethod ActualMethod { get; set; }

    /// <summary>
    /// Время решения в миллисекундах
    /// </summary>
    public int DecisionTimeMs { get; set; }

    /// <summary>
    /// Качество сети
    /// </summary>
    public int NetworkQualityScore { get; set; }

    /// <summary>
    /// Время построения патча (ms)
    /// </summary>
    public long PatchBuildTimeMs { get; set; } = 0;

    /// <summary>
    /// Размер патча в байтах
    /// </summary>
    public long PatchSizeBytes { get; set; } = 0;

    /// <summary>
    /// Время передачи (ms)
    /// </summary>
    public long TransferTimeMs { get; set; } = 0;
}

/// <summary>
/// Модель предсказания времени построения патча
/// </summary>
public class DeltaPatchTimeModel
{
    /// <summary>
    /// Постоянная часть (ms)
    /// </summary>
    public double InterceptMs { get; set; }

    /// <summary>
    /// Наклон - ms на MB файла
    /// </summary>
    public double SlopeMsPerMB { get; set; }

    /// <summary>
    /// Средний размер патча относительно файла
    /// </summary>
    public double AvgPatchRatio { get; set; } = 0.30; // 30%

    /// <summary>
    /// Время калибровки
    /// </summary>
    public DateTime CalibratedAt { get; set; }

    /// <summary>
    /// Предсказание времени построения
    /// </summary>
    public double PredictBuildTimeMs(long fileSizeBytes)
    {
        // Convert bytes to binary megabytes (1 MB = 1048576 bytes) so the slope applies per MB;
        // for example 5242880 bytes gives mb = 5.0.
        var mb = fileSizeBytes / 1048576.0;
        // Linear estimate of intercept plus slope times size, clamped at zero so a negative
        // intercept or slope never yields a negative time. With InterceptMs = 40, SlopeMsPerMB =
        // 12 and a 5 MB file: 40 + 12 * 5 = 100 ms. With InterceptMs = -50, SlopeMsPerMB = 2 and 1
        // MB: -48 becomes 0.
        return Math.Max(0, InterceptMs + SlopeMsPerMB * mb);
    }
}

/// <summary>
/// Стратегия кэширования
/// </summary>
public class CachingStrategy
{
    /// <summary>
    /// Кэшировать в L1 Memory
    /// </summary>
    public bool UseL1 { get; set; }

    /// <summary>
    /// Кэшировать в L2 Local Disk
    /// </summary>
    public bool UseL2 { get; set; }

    /// <summary>
    /// Кэшировать в L3 Network
    /// </summary>
    public bool UseL3 { get; set; }
}

/// <summary>
/// Конфигурация кэша для VFS
/// </summary>
public class CacheConfiguration
{
    /// <summary>
    /// Размер памяти для Level 1 кэша (MB) - по умолчанию 256 MB
    /// </summary>
    public int L1MemoryCacheSizeMB { get; set; } = 256; // 256 MB Memory

    /// <summary>
    /// Размер локального диска для Level 2 кэша (MB) - по умолчанию 4 GB
    /// </summary>
    public int L2LocalCacheSizeMB { get; set; } = 4096; // 4 GB Local

    /// <summary>
    /// Включить сетевой Level 3 кэш - по умолчанию true
    /// </summary>
    public bool L3NetworkCacheEnabled { get; set; } = true; // Level 3 Enabled

    /// <summary>
    /// Порог малого файла (10 MB) - используется Level 1
    /// </summary>
    public long SmallFileSizeThreshold { get; set; } = 10485760; // 10 MB

    /// <summary>
    /// Порог большого файла (250 MB) - используется Level 3
    /// </summary>
    public long LargeFileSizeThreshold { get; set; } = 262144000; // 250 MB

    /// <summary>
    /// Интервал очистки кэша в минутах по умолчанию - редко (480 минут = 8 часов)
    /// </summary>
    public int CleanupIntervalMinutes { get; set; } = 480; // 8 часов - меньше фоновой нагрузки

    /// <summary>
    /// Максимальное количество одновременных предварительных загрузок
    /// </summary>
    public int MaxConcurrentPrefetch { get; set; } = 2; // Ограничиваем параллельные операции

    /// <summary>
    /// Макс время жизни для L1 кэша файлов (минуты)
    /// </summary>
    public int L1ExpirationMinutes { get; set; } = 60;

    /// <summary>
    /// Макс время жизни для L2 кэша файлов (часы) 
    /// </summary>
    public int L2ExpirationHours { get; set; } = 168; // 7 дней = 168 часов

    /// <summary>
    /// Макс время жизни для L3 кэша файлов (дни)
    /// </summary>
    public int L3ExpirationDays { get; set; } = 7;

    /// <summary>
    /// Порог максимального использования памяти (в процентах от общей памяти)
    /// </summary>
    public double MaxMemoryUsagePercent { get; set; } = 0.05; // 5% памяти макс

    /// <summary>
    /// Порог для агрессивной очистки кэша (в процентах от макс использования)
    /// </summary>
    public double AggressiveCleanupThreshold { get; set; } = 0.8; // При 80% от макс использования
}

/// <summary>
/// Статистика доступа к файлу в кэше
/// </summary>
public class CacheAccessStats
{
    /// <summary>
    /// Количество обращений
    /// </summary>
    public long AccessCount { get; set; }

    /// <summary>
    /// Количество попаданий в кэш
    /// </summary>
    public long HitCount { get; set; }

    /// <summary>
    /// Количество промахов кэша
    /// </summary>
    public long MissCount { get; set; }

    /// <summary>
    /// Уровень кэша, который содержал последний доступ
    /// </summary>
    public CacheLevel? LastHitLevel { get; set; }

    /// <summary>
    /// Последнее обращение
    /// </summary>
    public DateTime LastAccessed { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Дата создания кэшированного файла
    /// </summary>
    public DateTime CreationTime { get; set; } = DateTime.MinValue;
}

/// <summary>
/// Статистика использования Level 1 кэша (память)
/// </summary>
public class CacheLevel1Statistics
{
    /// <summary>
    /// Количество попаданий в кэш
    /// </summary>
    public long Hits { get; set; } = 0;

    /// <summary>
    /// Количество промахов кэша
    /// </summary>
    public long Misses { get; set; } = 0;

    /// <summary>
    /// Размер кэша в байтах
    /// </summary>
    public long SizeBytes { get; set; } = 0;

    /// <summary>
    /// Количество элементов в кэше
    /// </summary>
    public int ItemCount { get; set; } = 0;
}

/// <summary>
/// Статистика использования Level 2 кэша (локальный диск)
/// </summary>
public class CacheLevel2Statistics
{
    /// <summary>
    /// Количество попаданий в кэш
    /// </summary>
    public long Hits { get; set; } = 0;

    /// <summary>
    /// Количество промахов кэша
    /// </summary>
    public long Misses { get; set; } = 0;

    /// <summary>
    /// Размер кэша в байтах
    /// </summary>
    public long SizeBytes { get; set; } = 0;

    /// <summary>
    /// Количество элементов в кэше
    /// </summary>
    public int ItemCount { get; set; } = 0;
}

/// <summary>
/// Статистика использования Level 3 кэша (сетевой)
/// </summary>
public class CacheLevel3Statistics
{
    /// <summary>
    /// Количество попаданий в кэш
    /// </summary>
    public long Hits { get; set; } = 0;

    /// <summary>
    /// Количество промахов кэша
    /// </summary>
    public long Misses { get; set; } = 0;

    /// <summary>
    /// Размер кэша в байтах
    /// </summary>
    public long SizeBytes { get; set; } = 0;

    /// <summary>
    /// Количество элементов в кэше
    /// </summary>
    public int ItemCount { get; set; } = 0;
}

/// <summary>
/// Client-side view of one permission grant on a file. A grant can target a user, a role or both,
/// so either id may be null and the code here does not enforce that one is set.
/// </summary>
public class FilePermissionClientDto
{
    public Guid Id { get; set; }
    public Guid FileId { get; set; }
    /// <summary>
    /// Null when the grant is given through a role rather than to a single user.
    /// </summary>
    public long? UserId { get; set; }
    /// <summary>
    /// Null when the grant is given to a single user rather than through a role.
    /// </summary>
    public int? RoleId { get; set; }
    /// <summary>
    /// Defaults to an empty string rather than null, so display code can bind to it without null
    /// checks even for role-only grants.
    /// </summary>
    public string UserName { get; set; } = "";
    public string RoleName { get; set; } = "";
    /// <summary>
    /// Kept as a free string, not an enum, so any value the server sends deserializes; comparisons
    /// against the expected names are case-sensitive unless callers say otherwise.
    /// </summary>
    public string PermissionType { get; set; } = ""; // View, Edit, Manage
    public DateTime GrantedAt { get; set; }
    /// <summary>
    /// Null means the grant has no expiry; IsActive is a separate flag and is not derived from this
    /// date here.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
    public bool IsActive { get; set; }
    public string? Comment { get; set; }
}
