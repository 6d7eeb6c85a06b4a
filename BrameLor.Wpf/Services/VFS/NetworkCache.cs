using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Кэш Уровня 3: Сетевой кэш (централизованный)
/// </summary>
/// <remarks>
/// Прямой доступ к данным отключён: все методы возвращают пустой результат.
/// </remarks>
public class NetworkCache : INetworkCache
{
    private readonly ILogger<NetworkCache> _logger;

    /// <summary>
    /// The HTTP client and base URL are accepted but never stored, because no network call is made;
    /// they keep the constructor shape the caller expects.
    /// </summary>
    public NetworkCache(HttpClient httpClient, ILogger<NetworkCache> logger, string? cacheApiBaseUrl = null)
    {
        _logger = logger;

        _logger.LogInformation("NetworkCache (L3) инициализирован. Прямой доступ к данным ОТКЛЮЧЁН (безопасность). Данные получаются через стандартные VFS API с проверкой прав.");
    }

    /// <summary>
    /// Always yields null, so every lookup here is a miss and data has to come from the
    /// permission-checked file system path.
    /// </summary>
    public Task<byte[]?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        // SECURITY DEFENSE: Network cache ОТКЛЮЧЁН для безопасности
        // Данные должны быть получены через стандартные VFS API методы с проверкой прав доступа
        // Прямой доступ к DICOM файлам через сетевой кэш обходит все механизмы безопасности BrameLor
        return Task.FromResult<byte[]?>(null);
    }

    /// <summary>
    /// Returns a fresh, default statistics object each time, since this tier never holds or serves
    /// entries.
    /// </summary>
    public Task<CacheLevel3Statistics> GetStatisticsAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new CacheLevel3Statistics());
    }

    public Task<VirtualFileInfo?> GetMetadataAsync(string key, CancellationToken cancellationToken = default)
    {
        // SECURITY DEFENSE: Network cache ОТКЛЮЧЁН для безопасности
        // Метаданные должны быть получены через стандартные методы IVirtualFileSystem.GetFileInfoAsync()
        // с полной проверкой прав доступа и валидацией
        return Task.FromResult<VirtualFileInfo?>(null);
    }

    /// <summary>
    /// Null here, not an empty list, signals a cache miss rather than an empty folder.
    /// </summary>
    public Task<IEnumerable<VirtualFileInfo>?> GetDirectoryContentsAsync(string key, CancellationToken cancellationToken = default)
    {
        // SECURITY DEFENSE: Network cache ОТКЛЮЧЁН для безопасности
        // Содержимое папки должно быть получено через IVirtualFileSystem.GetDirectoryContentsAsync()
        // с полной проверкой прав доступа и валидацией
        return Task.FromResult<IEnumerable<VirtualFileInfo>?>(null);
    }
}
