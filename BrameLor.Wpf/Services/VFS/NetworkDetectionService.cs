/*
 * Classifies the client's connection to the API server and rates its quality, caching the result.
 * GetNetworkQualityAsync is the main entry point. While its cached NetworkQuality is unexpired it
 * returns that entry; otherwise it calls DetectNetworkTypeAsync. DetectNetworkTypeAsync first
 * decides whether the client shares a LAN with the server, using private-address checks, a direct
 * TCP connect and a TTL-limited hop count, and then measures bandwidth and latency over HTTP.
 * Those measurements leave timestamped values that GetNetworkQualityAsync reuses for 30 seconds
 * instead of measuring again. The quality cache is guarded by _cacheLock, and
 * UpdateFromRealTransfer builds a separate quality from observed transfer speeds, raising
 * NetworkQualityUpdated without replacing the cached entry.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BrameLor.Wpf.Models;

namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Сервис для определения типа сети, пропускной способности и латентности
/// </summary>
public class NetworkDetectionService : INetworkDetectionService
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<NetworkDetectionService> _logger;
    private readonly HttpClient _httpClient;
    private readonly IDebugConsoleService _debugConsoleService;
    private readonly ITokenService _tokenService;

    // Диапазоны локальных сетей
    private readonly string[] _localNetworkRanges;
    /// <summary>
    /// Host part only, with no scheme or port. DNS resolution, the direct TCP test and the hop
    /// count all start from it, while every HTTP request is built from _serverBaseUrl instead.
    /// </summary>
    private readonly string _serverAddress;

    // Сервер API (для HTTP-тестов скорости). Только базовый URL (scheme://host:port)
    // без пути /api/... — пути добавляются в местах использования.
    private readonly string _serverBaseUrl;

    // Кэш для избежания повторных измерений
    private NetworkQuality? _cachedNetworkQuality;
    /// <summary>
    /// Expiry for _cachedNetworkQuality; MinValue means there is no valid entry. Both fields are
    /// read and written only inside lock blocks on _cacheLock.
    /// </summary>
    private DateTime _cacheExpiryTime = DateTime.MinValue;
    /// <summary>
    /// Written by UpdateFromRealTransfer under _cacheLock and kept apart from
    /// _cachedNetworkQuality, which that method only reads.
    /// </summary>
    private NetworkQuality? _realTransferQuality;
    private readonly object _cacheLock = new();
    /// <summary>
    /// Lifetime applied to a successful measurement; the failure path uses a fixed 5 minutes
    /// instead.
    /// </summary>
    private readonly TimeSpan _cacheLifetime;

    // Свежие значения замеров: если они есть и не старше
    // RecentMeasurementsTTL, используем их вместо повторных измерений.
    private int? _recentBandwidthMbps;
    /// <summary>
    /// Set by MeasureBandwidthAsync and MeasureLatencyAsync outside _cacheLock, and only when the
    /// measurement succeeds.
    /// </summary>
    private int? _recentLatencyMs;
    /// <summary>
    /// Bandwidth and latency carry separate timestamps, and GetNetworkQualityAsync reuses the pair
    /// only when both are younger than RecentMeasurementsTTL.
    /// </summary>
    private DateTime _recentMeasurementsAt = DateTime.MinValue;
    private DateTime _recentLatencyAt = DateTime.MinValue;
    private static readonly TimeSpan RecentMeasurementsTTL = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Raised only from UpdateFromRealTransfer, synchronously on the caller's thread, with the
    /// freshly built quality.
    /// </summary>
    public event EventHandler<NetworkQuality>? NetworkQualityUpdated;

    /// <summary>
    /// Reads every setting once into readonly fields. When the LocalNetworkRanges section is
    /// absent, the three private IPv4 blocks are used; a configured list replaces them entirely
    /// rather than adding to them.
    /// </summary>
    public NetworkDetectionService(HttpClient httpClient, IConfiguration configuration, ILogger<NetworkDetectionService> logger, IDebugConsoleService debugConsoleService, ITokenService tokenService)
    {
        _httpClient = httpClient;
        _configuration = configuration;
        _logger = logger;
        _debugConsoleService = debugConsoleService ?? throw new ArgumentNullException(nameof(debugConsoleService));
        _tokenService = tokenService ?? throw new ArgumentNullException(nameof(tokenService));

        // Загрузка конфигурации
        _localNetworkRanges = configuration.GetSection("VFS:NetworkDetection:LocalNetworkRanges")
            .Get<string[]>() ?? new[] { "192.168.0.0/16", "10.0.0.0/8", "172.16.0.0/12" };

        // Адрес сервера берём из ApiSettings:BaseUrl. VFS:NetworkDetection:ServerAddress
        // используется как fallback, если базовый URL не удаётся разобрать.
        _serverBaseUrl = configuration.GetValue<string>("ApiSettings:BaseUrl") ?? "http://localhost:4454";
        // new Uri throws on a relative or malformed base URL. In that case the host comes from the
        // separate ServerAddress setting, while _serverBaseUrl keeps the original text for the
        // HTTP requests.
        try
        {
            var serverUri = new Uri(_serverBaseUrl);
            _serverAddress = serverUri.Host;
        }
        catch
        {
            _serverAddress = configuration.GetValue<string>("VFS:NetworkDetection:ServerAddress") ?? "localhost";
        }

        // A value of 0 or less makes every stored entry expire immediately, because the cache
        // check compares now strictly against store time plus this lifetime.
        var cacheLifetimeMinutes = configuration.GetValue<int>("VFS:NetworkDetection:CacheLifetimeMinutes", 180); // Кэш на 3 часа по умолчанию
        _cacheLifetime = TimeSpan.FromMinutes(cacheLifetimeMinutes);

        _logger.LogInformation("NetworkDetectionService (CLIENT) инициализирован. Локальные сети: {LocalRanges}, Сервер: {ServerAddress}, Кэш: {CacheTime} мин",
            string.Join(", ", _localNetworkRanges), _serverAddress, cacheLifetimeMinutes);
    }

    /// <summary>
    /// Failures inside the method, including cancellation, are caught and reported as Remote. Local
    /// types come only from the same-LAN path; off the LAN the result is Mobile or Remote.
    /// </summary>
    public async Task<NetworkType> DetectNetworkTypeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Начинается определение типа сети на КЛИЕНТЕ");

            // Получаем локальный IP адрес клиента (нашего компьютера)
            var clientIp = GetLocalIpAddress();
            // Without a usable IPv4 address the LAN checks cannot run, so the result is Remote and
            // nothing is measured.
            if (clientIp == null)
            {
                _logger.LogWarning("Не удалось определить IP адрес клиента, считаем подключение удаленным");
                return NetworkType.Remote;
            }

            _logger.LogDebug("IP адрес клиента: {ClientIp}", clientIp);

            // Проверяем, находится ли КЛИЕНТ в той же локальной сети что и сервер
            var isClientInServerLocalNetwork = await IsInSameLocalNetworkAsync(clientIp, cancellationToken);
            // Off the LAN, IsMobileConnectionAsync runs its own latency and bandwidth
            // measurements. If they fail it returns false, and the result is Remote.
            if (!isClientInServerLocalNetwork)
            {
                _logger.LogDebug("Клиент НЕ находится в одной локальной сети с сервером: {ClientIp}", clientIp);
                var networkType = await IsMobileConnectionAsync(cancellationToken)
                    ? NetworkType.Mobile
                    : NetworkType.Remote;
                return networkType;
            }

            // Клиент в локальной сети — уточняем класс сети по измеренной
            // пропускной способности и латентности.
            var bandwidth = await MeasureBandwidthAsync(cancellationToken);
            // Both calls throw NetworkException on failure, which the outer catch turns into
            // Remote. They also refresh the recent-measurement fields that GetNetworkQualityAsync
            // reuses.
            var latency = await MeasureLatencyAsync(cancellationToken);

            _logger.LogDebug("Измерения сети: пропускная способность {Bandwidth} Mbps, латентность {Latency} ms",
                bandwidth, latency);

            // ClassifyLocalNetworkType never returns Remote or Mobile, so a slow LAN still counts
            // as LocalStandard.
            var localNetworkType = ClassifyLocalNetworkType(bandwidth, latency);

            _logger.LogInformation("Определен тип сети: {NetworkType} (IP: {ClientIp}, Bandwidth: {Bandwidth} Mbps, Latency: {Latency} ms)",
                localNetworkType, clientIp, bandwidth, latency);

            return localNetworkType;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при определении типа сети, используем Remote по умолчанию");
            return NetworkType.Remote;
        }
    }

    /// <summary>
    /// Runs the download test and then the upload test in sequence, about 1 MB down and 512 KB up.
    /// Any failure, including cancellation, is rethrown as NetworkException.
    /// </summary>
    public async Task<int> MeasureBandwidthAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Начинается РЕАЛЬНОЕ измерение пропускной способности");

            // Измеряем реальную скорость загрузки и отправки через HTTP
            var downloadSpeed = await MeasureDownloadSpeedAsync(cancellationToken);
            var uploadSpeed = await MeasureUploadSpeedAsync(cancellationToken);
            
            // Берем среднее значение, но не больше 1000 Mbps для реалистичности
            var averageSpeed = (downloadSpeed + uploadSpeed) / 2;
            
            // The average above uses integer division, which truncates: 81 Mbps down and 40 Mbps
            // up give 60.
            _logger.LogDebug("Измерена пропускная способность: скачивание {DownloadSpeed} Mbps, отправка {UploadSpeed} Mbps, среднее {AverageSpeed} Mbps",
                downloadSpeed, uploadSpeed, averageSpeed);

            // Clamped to the range 1 to 1000, so an average of 1200 becomes 1000. Both helpers
            // already return at least 1, so their average never falls below 1.
            var measuredBandwidth = Math.Max(1, Math.Min(1000, averageSpeed));
            // Stored only on success, so a failed measurement leaves the earlier value and
            // timestamp in place.
            _recentBandwidthMbps = measuredBandwidth;
            _recentMeasurementsAt = DateTime.UtcNow;
            return measuredBandwidth;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось измерить пропускную способность");
            throw new NetworkException("Не удалось измерить пропускную способность сети", ex);
        }
    }

    /// <summary>
    /// Latency is one HEAD round trip to /api/health, timed up to the response headers. It may
    /// include connection setup when the HttpClient has no open connection to reuse.
    /// </summary>
    public async Task<int> MeasureLatencyAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Начинается измерение латентности до сервера через HTTP HEAD: {ServerBaseUrl}", _serverBaseUrl);

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            using var request = new HttpRequestMessage(HttpMethod.Head, _serverBaseUrl + "/api/health");
            // The status code is logged but not checked, so a 404 or 500 still produces a latency
            // value.
            var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            stopwatch.Stop();

            // Truncated to whole milliseconds. A sub-millisecond reply gives 0, which passes every
            // latency-below test in the classifiers.
            var latencyMs = (int)stopwatch.ElapsedMilliseconds;

            _logger.LogDebug("Измерена HTTP-латентность: {Latency} ms (статус: {StatusCode})", latencyMs, response.StatusCode);

            _recentLatencyMs = latencyMs;
            // Timestamped separately from bandwidth, so a latency-only call does not make an older
            // bandwidth value look fresh.
            _recentLatencyAt = DateTime.UtcNow;

            return latencyMs;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось измерить HTTP-латентность до {ServerBaseUrl}", _serverBaseUrl);
            throw new NetworkException("Не удалось измерить латентность сети через HTTP", ex);
        }
    }

    /// <summary>
    /// Any HTTP response counts as reachable, even an error status. Only exceptions give false: DNS
    /// failure, a refused connection, the 3-second limit or caller cancellation.
    /// </summary>
    public async Task<bool> IsServerReachableAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Проверка доступности сервера через HTTP HEAD: {ServerBaseUrl}", _serverBaseUrl);

            // The linked source keeps the caller's token effective while adding the 3000 ms limit
            // on top of it.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(3000);
            using var request = new HttpRequestMessage(HttpMethod.Head, _serverBaseUrl + "/api/health");
            var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);

            _logger.LogDebug("Сервер {ServerBaseUrl} доступен (HTTP {StatusCode})", _serverBaseUrl, response.StatusCode);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Сервер {ServerBaseUrl} недоступен через HTTP", _serverBaseUrl);
            return false;
        }
    }

    /// <summary>
    /// Cache hits return the same NetworkQuality instance to every caller. Measurement runs outside
    /// the lock, so two callers arriving after expiry can both measure, and the later store is the
    /// one kept.
    /// </summary>
    public async Task<NetworkQuality> GetNetworkQualityAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        // Если запрошено принудительное обновление, сбрасываем кэш
        if (forceRefresh)
        {
            _logger.LogInformation("Принудительный сброс кеша качества сети (forceRefresh=true)");
            // Clearing happens before the cache check, so the check below finds no entry unless
            // another caller stores one in between.
            ClearNetworkQualityCache();
        }

        // Проверяем кэш
        lock (_cacheLock)
        {
            // The comparison is strict, so an entry stops being valid exactly at _cacheExpiryTime.
            if (_cachedNetworkQuality != null && DateTime.UtcNow < _cacheExpiryTime)
            {
                _logger.LogDebug("Используем кэшированное качество сети: {NetworkType}, {Bandwidth} Mbps, возраст: {Age:F1} мин",
                    _cachedNetworkQuality.NetworkType, _cachedNetworkQuality.BandwidthMbps, 
                    (DateTime.UtcNow - _cachedNetworkQuality.MeasuredAt).TotalMinutes);
                return _cachedNetworkQuality;
            }
        }

        try
        {
            _logger.LogInformation("Выполняем РЕАЛЬНЫЕ измерения качества сети (кэш устарел или отсутствует)");

            // Выполняем измерения
            var networkType = await DetectNetworkTypeAsync(cancellationToken);

            // DetectNetworkTypeAsync normally measures both values on either of its paths, so the
            // branch below usually reuses them instead of repeating the roughly 1.5 MB exchange.
            // It does not measure when no client IP is found.
            int bandwidth;
            int latency;

            // Если только что были замеры (например, при определении типа сети),
            // используем их вместо повторных измерений.
            if (_recentBandwidthMbps.HasValue && _recentLatencyMs.HasValue &&
                DateTime.UtcNow - _recentMeasurementsAt < RecentMeasurementsTTL &&
                DateTime.UtcNow - _recentLatencyAt < RecentMeasurementsTTL)
            {
                // Reached when both values are under 30 s old, for example bandwidth measured 4 s
                // ago and latency 3 s ago.
                bandwidth = _recentBandwidthMbps.Value;
                latency = _recentLatencyMs.Value;
                _logger.LogDebug("Используем недавние измерения: bandwidth={Bandwidth} Mbps, latency={Latency} ms", bandwidth, latency);
            }
            else
            {
                // If either call throws, the catch below caches the fallback instead of a measured
                // result.
                bandwidth = await MeasureBandwidthAsync(cancellationToken);
                latency = await MeasureLatencyAsync(cancellationToken);
            }

            // Sends a further HEAD request with its own 3-second limit; its outcome only sets
            // IsServerReachable.
            var isServerReachable = await IsServerReachableAsync(cancellationToken);

            var networkQuality = new NetworkQuality
            {
                NetworkType = networkType,
                BandwidthMbps = bandwidth,
                LatencyMs = latency,
                IsServerReachable = isServerReachable,
                QualityScore = CalculateQualityScore(bandwidth, latency),
                MeasuredAt = DateTime.UtcNow
            };

            // Сохраняем в кэш
            lock (_cacheLock)
            {
                _cachedNetworkQuality = networkQuality;
                // With the default of 180 minutes, a stored result is returned for three hours
                // unless forceRefresh or ClearNetworkQualityCache removes it first.
                _cacheExpiryTime = DateTime.UtcNow.Add(_cacheLifetime);
            }

            _logger.LogInformation("Качество сети измерено и закэшировано на {CacheTime} мин: {NetworkType}, {Bandwidth} Mbps, {Latency} ms, Score: {Score}, Сервер: {ServerStatus}",
                _cacheLifetime.TotalMinutes, networkQuality.NetworkType, networkQuality.BandwidthMbps, 
                networkQuality.LatencyMs, networkQuality.QualityScore, 
                networkQuality.IsServerReachable ? "доступен" : "недоступен");
            // The debug console gets a one-line summary only for measured results; the fallback
            // path adds no message.
            _debugConsoleService.AddMessage(
                DebugMessageCategory.Network,
                $"{networkQuality.NetworkType}, {networkQuality.BandwidthMbps} Mbps, {networkQuality.LatencyMs}ms, качество {networkQuality.QualityScore}/100");

            return networkQuality;
        }
        catch (Exception ex)
        {
            // Caller cancellation during measurement also lands here, so a canceled call still
            // caches the fallback for 5 minutes.
            _logger.LogWarning(ex, "Ошибка измерения качества сети, используем fallback (Remote, 5 мин кэш)");

            // Fallback: возвращаем качество сети по умолчанию.
            // Это НЕ реальное качество сети — это запасной вариант при ошибке измерений.
            // Кэш короткий (5 мин) для быстрой повторной попытки, когда сеть восстановится.
            var fallbackQuality = new NetworkQuality
            {
                NetworkType = NetworkType.Remote,
                BandwidthMbps = 10,
                LatencyMs = 100,
                IsServerReachable = true,
                QualityScore = 30,
                MeasuredAt = DateTime.UtcNow
            };

            // Callers within the next 5 minutes get this fallback; the first call after that tries
            // real measurements again.
            lock (_cacheLock)
            {
                _cachedNetworkQuality = fallbackQuality;
                _cacheExpiryTime = DateTime.UtcNow.AddMinutes(5);
            }

            return fallbackQuality;
        }
    }

    /// <summary>
    /// Resets both fields together so that HasValidNetworkQualityCache and GetNetworkQualityAsync
    /// see no entry. The recent-measurement fields are left untouched, so a following
    /// GetNetworkQualityAsync can still reuse them within 30 s.
    /// </summary>
    public void ClearNetworkQualityCache()
    {
        lock (_cacheLock)
        {
            _cachedNetworkQuality = null;
            _cacheExpiryTime = DateTime.MinValue;
        }
        _logger.LogDebug("Кэш качества сети принудительно очищен");
    }

    /// <summary>
    /// Uses the same condition as the cache hit in GetNetworkQualityAsync. The answer can already
    /// be out of date once the lock is released.
    /// </summary>
    public bool HasValidNetworkQualityCache()
    {
        lock (_cacheLock)
        {
            return _cachedNetworkQuality != null && DateTime.UtcNow < _cacheExpiryTime;
        }
    }
    
    /// <summary>
    /// Converts an observed transfer rate into a NetworkQuality and publishes it. The cached
    /// quality is read only for its latency and is never replaced.
    /// </summary>
    public void UpdateFromRealTransfer(double bandwidthMbps)
    {
        // Латентность берём из кэша, при его отсутствии — 25 ms
        int latencyMs;
        NetworkQuality? current;
        lock (_cacheLock)
        {
            current = _cachedNetworkQuality;
            // With no cached entry, 25 ms is used as the latency.
            latencyMs = current?.LatencyMs ?? 25;
        }

        // The rate is rounded and then clamped to 1 to 1000: 87.6 becomes 88, 0.3 becomes 1, and
        // 2500 becomes 1000.
        var bandwidth = Math.Max(1, Math.Min(1000, (int)Math.Round(bandwidthMbps)));
        // Every local branch of this classifier needs latency below 10 ms, so with the 25 ms
        // default, 88 Mbps classifies as Remote.
        var networkType = ClassifyNetworkTypeFromMetrics(bandwidth, latencyMs);

        var realQuality = new NetworkQuality
        {
            NetworkType = networkType,
            BandwidthMbps = bandwidth,
            LatencyMs = latencyMs,
            IsServerReachable = true,
            QualityScore = CalculateQualityScore(bandwidth, latencyMs),
            MeasuredAt = DateTime.UtcNow
        };

        lock (_cacheLock)
        {
            _realTransferQuality = realQuality;
        }

        _logger.LogDebug(
            "VFS-передача: {Bandwidth} Mbps", bandwidth,
            current?.BandwidthMbps ?? 0, current?.LatencyMs ?? 0);

        // Handlers run synchronously before this method returns. The null-conditional call skips
        // raising the event when nobody is subscribed.
        NetworkQualityUpdated?.Invoke(this, realQuality);
    }
    
    /// <summary>
    /// The checks run in order and the first match wins. 40 Mbps at 150 ms is Mobile, 600 Mbps at 1
    /// ms is LocalGigabit, 200 Mbps at 8 ms is LocalStandard because LocalFast needs under 5 ms,
    /// and 5 Mbps at 3 ms is Remote.
    /// </summary>
    private static NetworkType ClassifyNetworkTypeFromMetrics(int bandwidth, int latency)
    {
        // Полная классификация (мобильный/удалённый/локальный),
        // используется для реальных метрик передачи
        if (latency > 100 && bandwidth < 50)
            return NetworkType.Mobile;
        if (bandwidth > 500 && latency < 2)
            return NetworkType.LocalGigabit;
        if (bandwidth > 100 && latency < 5)
            return NetworkType.LocalFast;
        if (bandwidth > 10 && latency < 10)
            return NetworkType.LocalStandard;
        // Anything not matched above falls through to Remote, including high bandwidth at 10 ms or
        // more.
        return NetworkType.Remote;
    }

    #region Private Methods

    /// <summary>
    /// Scans interfaces that are up and not loopback, in the order the OS reports them. It returns
    /// from the first interface that has any IPv4 address: its first address inside a configured
    /// local range if it has one, otherwise its first IPv4 address. A public address on an earlier
    /// interface therefore wins over a private one on a later interface.
    /// </summary>
    private System.Net.IPAddress? GetLocalIpAddress()
    {
        try
        {
            // Получаем все активные сетевые интерфейсы
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up &&
                           ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .ToList();

            foreach (var networkInterface in networkInterfaces)
            {
                var ipAddresses = networkInterface.GetIPProperties().UnicastAddresses
                    .Where(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork &&
                               !System.Net.IPAddress.IsLoopback(ua.Address))
                    .ToList();

                foreach (var ipAddress in ipAddresses)
                {
                    // Предпочитаем IP адреса из локальных сетей
                    if (IsInLocalNetwork(ipAddress.Address))
                    {
                        return ipAddress.Address;
                    }
                }

                // Если не нашли в локальных сетях, берем первый доступный
                var firstAddress = ipAddresses.FirstOrDefault()?.Address;
                // Interfaces with no IPv4 address, such as IPv6-only ones, produce null here and
                // the scan moves on to the next one.
                if (firstAddress != null)
                {
                    return firstAddress;
                }
            }

            // Reached when no qualifying interface carries an IPv4 address.
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка при получении IP адреса клиента");
            return null;
        }
    }

    /// <summary>
    /// Добавляет JWT (если есть) к запросу bandwidth-test: эндпоинты серверные,
    /// защищены `[Authorize]` — без Authorization-заголовка сервер вернёт 401, и
    /// замер скорости сети будет неверным.
    /// </summary>
    private void TryAttachBearerForBandwidthTest(HttpRequestMessage request)
    {
        // A missing or empty token still lets the request go out unauthenticated. The resulting
        // 401 is then turned into a NetworkException by the calling test.
        var token = _tokenService.GetAccessToken();
        if (string.IsNullOrEmpty(token))
        {
            _logger.LogWarning("bandwidth-test без JWT: токен пуст. Замер скорости, скорее всего, получит 401.");
            return;
        }

        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>
    /// Downloads 1,048,576 bytes from the bandwidth-test endpoint and converts the time taken into
    /// whole Mbps, with 1 as the lowest result.
    /// </summary>
    private async Task<int> MeasureDownloadSpeedAsync(CancellationToken cancellationToken)
    {
        try
        {
            const int testSizeBytes = 1048576; // 1 МБ

            var downloadUrl = _serverBaseUrl + "/api/bandwidth-test/download?size=" + testSizeBytes;

            using var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
            TryAttachBearerForBandwidthTest(request);

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // With ResponseContentRead, SendAsync finishes only after the body is buffered, so the
            // stopwatch covers the whole transfer plus request setup.
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
            
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                stopwatch.Stop();
                
                // Рассчитываем скорость в Mbps по фактическому размеру полученных данных
                var actualSizeBytes = content.Length;
                // The value is bits per second. It is based on
                // the bytes actually received, so a server that returns less than the requested
                // size still yields a consistent rate.
                var bitsPerSecond = (actualSizeBytes * 8) / stopwatch.Elapsed.TotalSeconds;
                // Mbps here means 1,048,576 bits per second. For example, 1,048,576 bytes in 0.5 s
                // is 16,777,216 bit/s, which gives 16.
                var mbps = (int)(bitsPerSecond / 1048576); // Конвертируем биты в Mbps
                
                _logger.LogDebug("Скорость загрузки: {Size} байт за {Time:F2} сек = {Speed} Mbps", 
                    actualSizeBytes, stopwatch.Elapsed.TotalSeconds, mbps);
                
                // Links slower than 1 Mbps still report 1: a rate of 0.7 truncates to 0 and is
                // raised to 1.
                return Math.Max(1, mbps);
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // Both non-success branches throw NetworkException, which MeasureBandwidthAsync
                // wraps once more.
                _logger.LogWarning("bandwidth-test/download вернул 401 Unauthorized (JWT отсутствует или просрочен). Это не оценка качества сети — проверьте сессию пользователя.");
                throw new NetworkException("bandwidth-test/download: 401 Unauthorized (JWT отсутствует или просрочен)");
            }
            else
            {
                _logger.LogWarning("Ошибка при тестировании скорости загрузки: {StatusCode}", response.StatusCode);
                throw new NetworkException($"Ошибка HTTP при тестировании скорости: {response.StatusCode}");
            }
        }
        catch (HttpRequestException httpEx)
        {
            // Only HttpRequestException is wrapped here. Timeouts and cancellations surface as
            // their own exceptions, and MeasureBandwidthAsync wraps those instead.
            _logger.LogWarning(httpEx, "HTTP ошибка при измерении скорости загрузки");
            throw new NetworkException("HTTP ошибка при измерении скорости загрузки", httpEx);
        }
    }

    /// <summary>
    /// Posts 524,288 random bytes and times the request until the full response arrives. The rate
    /// comes from the fixed size sent, not from anything the server reports.
    /// </summary>
    private async Task<int> MeasureUploadSpeedAsync(CancellationToken cancellationToken)
    {
        try
        {
            const int testSizeBytes = 524288; // 512 КБ (меньше для отправки чтобы не замедлить)
            
            // Генерируем тестовые данные для отправки
            var testData = new byte[testSizeBytes];
            System.Security.Cryptography.RandomNumberGenerator.Fill(testData);

            var uploadUrl = _serverBaseUrl + "/api/bandwidth-test/upload";
            using var request = new HttpRequestMessage(HttpMethod.Post, uploadUrl);
            TryAttachBearerForBandwidthTest(request);
            request.Content = new ByteArrayContent(testData);
            request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
            // Stopped right after SendAsync; with ResponseContentRead, the response body has
            // already been read by then.
            stopwatch.Stop();
            
            if (response.IsSuccessStatusCode)
            {
                // Рассчитываем скорость в Mbps
                var bitsPerSecond = (testSizeBytes * 8) / stopwatch.Elapsed.TotalSeconds;
                // For example, 524,288 bytes in 0.25 s is 16,777,216 bit/s, which divided by
                // 1,048,576 gives 16.
                var mbps = (int)(bitsPerSecond / 1048576); // Конвертируем биты в Mbps
                
                _logger.LogDebug("Скорость отправки: {Size} байт за {Time:F2} сек = {Speed} Mbps", 
                    testSizeBytes, stopwatch.Elapsed.TotalSeconds, mbps);
                
                return Math.Max(1, mbps);
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                _logger.LogWarning("bandwidth-test/upload вернул 401 Unauthorized (JWT отсутствует или просрочен). Это не оценка качества сети — проверьте сессию пользователя.");
                throw new NetworkException("bandwidth-test/upload: 401 Unauthorized (JWT отсутствует или просрочен)");
            }
            else
            {
                _logger.LogWarning("Ошибка при тестировании скорости отправки: {StatusCode}", response.StatusCode);
                throw new NetworkException($"Ошибка HTTP при тестировании скорости: {response.StatusCode}");
            }
        }
        catch (HttpRequestException httpEx)
        {
            _logger.LogWarning(httpEx, "HTTP ошибка при измерении скорости отправки");
            throw new NetworkException("HTTP ошибка при измерении скорости отправки", httpEx);
        }
    }

    /// <summary>
    /// Returns true only when three gates pass in order. First, the server must not resolve to a
    /// public IP. Second, the client must be in a configured local range. Third, the server must
    /// answer a direct TCP connect and be reached within two hops. Timeout, cancellation and errors
    /// all return false.
    /// </summary>
    private async Task<bool> IsInSameLocalNetworkAsync(System.Net.IPAddress? clientIp, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogDebug("Проверка принадлежности клиента {ClientIp} к локальной сети сервера {ServerAddress}", 
                clientIp, _serverAddress);
            
            // Шаг 1: Определяем IP сервера
            var serverIp = await ResolveServerIpAddressAsync();
            
            // Если определили IP сервера, проверяем является ли он приватным
            if (serverIp != null && !IsPrivateIpAddress(serverIp))
            {
                // An unresolved server IP does not stop the check at the first gate. The TCP
                // probes later fail on it, so the result is false anyway.
                _logger.LogDebug("Сервер на публичном IP {ServerIp}, клиент {ClientIp} точно не в одной локальной сети", 
                    serverIp, clientIp);
                return false;
            }
            
            // Шаг 2: Проверяем входит ли клиент в конфигурированные локальные диапазоны
            // (например, 192.168.x.x, 10.x.x.x, 172.16-31.x.x)
            if (!IsInLocalNetwork(clientIp))
            {
                // clientIp comes from GetLocalIpAddress, which may pick an address outside the
                // ranges when an interface has none inside them.
                _logger.LogDebug("Клиент {ClientIp} не в локальной подсети", clientIp);
                return false;
            }
            
            _logger.LogDebug("Клиент {ClientIp} в потенциально локальной подсети с приватным сервером, выполняем дополнительные проверки", 
                clientIp);

            // Шаг 3: Прямое TCP-подключение к API-порту сервера и подсчёт хопов до него
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The 3-second budget is shared by both probes below. The direct connect may use up to
            // 1 s of it, and the hop loop stops at its next TTL once the budget runs out.
            timeoutCts.CancelAfter(3000); // Сокращаем таймаут до 3 секунд для быстрого определения

            var canConnectDirectly = await TestDirectLocalConnectionAsync(timeoutCts.Token);
            // If the budget expires during the hop loop, MeasureHopCountAsync returns 30 rather
            // than throwing, so the hop limit makes isLan false.
            var hopCount = await MeasureHopCountAsync(timeoutCts.Token);
            // For example, a successful connect with the server reached at TTL 1 gives true.
            // Reaching it only at TTL 3, or failing to connect at all, gives false.
            var isLan = IsLocalLanByTcpAndHops(canConnectDirectly, hopCount);

            _logger.LogInformation(
                "Анализ локальной сети: Прямое подключение: {DirectConnect}, Хопы: {Hops}, Результат: {IsLocal}",
                canConnectDirectly, hopCount, isLan
            );

            return isLan;
        }
        catch (OperationCanceledException)
        {
            // Cancellation of the caller's token also ends here and is reported as not local.
            _logger.LogDebug("Проверка локальной сети прервана по таймауту (3 сек), считаем удалённой");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка при проверке локальной сети, считаем удаленной");
            return false;
        }
    }

    // Локальная сеть: сервер доступен напрямую и находится не дальше двух хопов
    public static bool IsLocalLanByTcpAndHops(bool canConnectDirectly, int hopCount) =>
        canConnectDirectly && hopCount <= 2;

    /// <summary>
    /// Linear scan over the configured CIDR strings. Entries that fail to parse never match,
    /// because IsIpInRange returns false for them.
    /// </summary>
    private bool IsInLocalNetwork(System.Net.IPAddress ipAddress)
    {
        foreach (var range in _localNetworkRanges)
        {
            if (IsIpInRange(ipAddress, range))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Makes one TCP connect to the resolved server IP on the API port. It succeeds only if the
    /// connect finishes within 1 s and before the shared budget is canceled.
    /// </summary>
    private async Task<bool> TestDirectLocalConnectionAsync(CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogDebug("Тестирование прямого подключения к локальному IP сервера: {ServerAddress}", _serverAddress);
            
            var serverIp = await ResolveServerIpAddressAsync();
            if (serverIp == null)
            {
                _logger.LogDebug("Не удалось преобразовать адрес {ServerAddress} в IP, пропускаем прямой тест", _serverAddress);
                return false;
            }
            
            using var tcpClient = new System.Net.Sockets.TcpClient();
            var serverPort = ExtractPortFromUrl(_serverBaseUrl); // используем порт API-сервера
            
            // Сокращенный таймаут для быстрого тестирования
            var connectTask = tcpClient.ConnectAsync(serverIp, serverPort);
            // When the token is canceled, the delay task completes early as canceled and wins
            // WhenAny, so the result is false.
            var timeoutTask = Task.Delay(1000, cancellationToken);
            
            var completedTask = await Task.WhenAny(connectTask, timeoutTask);
            
            // Connected is checked too, because a connect that fails quickly also completes first
            // and wins WhenAny.
            if (completedTask == connectTask && tcpClient.Connected)
            {
                _logger.LogDebug("Прямое подключение к {ServerAddress}:{Port} успешно", _serverAddress, serverPort);
                return true;
            }
            else
            {
                _logger.LogDebug("Прямое подключение к {ServerAddress}:{Port} не удалось (таймаут или отказ)", _serverAddress, serverPort);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Прямое подключение к серверу невозможно");
            return false;
        }
    }

    /// <summary>
    /// Connects with IP TTL values 1 to 5 and returns the first TTL at which the connection
    /// succeeds. It returns 30 on resolution failure, exhaustion, cancellation or any error, which
    /// keeps IsLocalLanByTcpAndHops false.
    /// </summary>
    private async Task<int> MeasureHopCountAsync(CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogDebug("Измерение количества хопов до сервера {ServerAddress} (TCP-метод)", _serverAddress);
            
            // Преобразуем имя хоста в IP адрес
            var serverIp = await ResolveServerIpAddressAsync();
            if (serverIp == null)
            {
                _logger.LogDebug("Не удалось определить IP сервера {ServerAddress} для измерения хопов", _serverAddress);
                return 30; // Fallback - считаем что удаленный сервер
            }
            
            // Пробуем TCP-подключение с разными TTL
            var serverPort = ExtractPortFromUrl(_serverBaseUrl); // используем порт API-сервера

            const int maxHops = 5; // Сокращаем максимальное количество хопов для локальных сетей
            // Without cancellation the worst case is five attempts of 1.5 s each, 7.5 s in total.
            // Inside IsInSameLocalNetworkAsync, the 3-second budget cuts this short.
            for (int ttl = 1; ttl <= maxHops; ttl++)
            {
                // Once the shared token is canceled, the pending delay ends, and the next
                // iteration throws here, which leads to 30.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // Используем Socket для более точного контроля TTL
                    using var socket = new System.Net.Sockets.Socket(
                        System.Net.Sockets.AddressFamily.InterNetwork,
                        System.Net.Sockets.SocketType.Stream,
                        System.Net.Sockets.ProtocolType.Tcp);

                    // Устанавливаем TTL
                    socket.SetSocketOption(
                        System.Net.Sockets.SocketOptionLevel.IP,
                        System.Net.Sockets.SocketOptionName.IpTimeToLive,
                        ttl);

                    // Неблокирующий режим для асинхронного подключения
                    socket.Blocking = false;

                    var connectTask = socket.ConnectAsync(new System.Net.IPEndPoint(serverIp, serverPort));
                    var timeoutTask = Task.Delay(1500, cancellationToken);

                    var completedTask = await Task.WhenAny(connectTask, timeoutTask);

                    // Если подключение успешно
                    if (completedTask == connectTask && connectTask.IsCompletedSuccessfully)
                    {
                        // IsCompletedSuccessfully excludes a refused or failed connect that
                        // finished before the delay did.
                        _logger.LogDebug("Достигли сервера за {Hops} хопов (TCP)", ttl);
                        return ttl;
                    }

                    // Закрываем сокет перед следующей попыткой
                    try { socket.Close(); } catch { /* игнорируем */ }
                }
                catch (System.Net.Sockets.SocketException)
                {
                    // Пробуем следующий TTL
                }
            }
            
            _logger.LogDebug("Не удалось определить хопы до сервера за {MaxHops} попыток (TCP), возвращаем Remote (30)", maxHops);
            return 30; // Remote по умолчанию — серверы за пределами LAN
        }
        catch (OperationCanceledException)
        {
            // При отмене предполагаем, что сервер далеко
            return 30;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Ошибка при измерении хопов (TCP)");
            return 30;
        }
    }

    /// <summary>
    /// Определяет IP-адрес сервера: если <see cref="_serverAddress"/> уже IP — возвращает его,
    /// иначе резолвит через DNS и берёт первый IPv4-адрес.
    /// </summary>
    private async Task<System.Net.IPAddress?> ResolveServerIpAddressAsync()
    {
        // Each probe calls this separately, so one LAN check on a host name can query DNS up to
        // three times.
        if (System.Net.IPAddress.TryParse(_serverAddress, out var parsedIp))
            return parsedIp;

        try
        {
            // Берём первый IPv4-адрес из ответа DNS
            var ipv4 = (await Dns.GetHostAddressesAsync(_serverAddress))
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);

            // A host with only IPv6 records yields null, so the direct connect then reports false
            // and the hop count 30.
            if (ipv4 != null)
                return ipv4;

            _logger.LogDebug(
                "Для адреса {ServerAddress} не найден IPv4-адрес, IP-зависимые проверки будут пропущены",
                _serverAddress);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Не удалось разрешить адрес сервера {ServerAddress} в IP", _serverAddress);
            return null;
        }
    }

    /// <summary>
    /// Извлекает номер порта из базового URL сервера (например, <c>http://host:4454</c> → <c>4454</c>).
    /// </summary>
    private int ExtractPortFromUrl(string url)
    {
        // Uri already supplies 80 or 443 for http and https when no port is written. The -1 branch
        // is reached only for schemes without a known default, and an unparsable URL falls back to
        // 4454.
        try
        {
            var uri = new Uri(url);
            if (uri.Port != -1)
                return uri.Port;

            // Порт не определён — берём стандартный порт по схеме
            return uri.Scheme == "https" ? 443 : 80;
        }
        catch
        {
            return 4454; // Порт API-сервера по умолчанию
        }
    }

    private static bool IsIpInRange(System.Net.IPAddress ipAddress, string cidrRange)
    {
        try
        {
            var parts = cidrRange.Split('/');
            // A missing prefix length or any parse failure yields false, through this early return
            // or through the catch.
            if (parts.Length != 2) return false;

            var networkIp = System.Net.IPAddress.Parse(parts[0]);
            var maskBits = int.Parse(parts[1]);

            var ipBytes = ipAddress.GetAddressBytes();
            var networkBytes = networkIp.GetAddressBytes();

            // IPv4 and IPv6 byte arrays differ in length, so an address never matches a range of
            // the other family.
            if (ipBytes.Length != networkBytes.Length) return false;

            // A /0 range checks no bytes and matches every address of the same family.
            var bytesToCheck = maskBits / 8;
            var bitsToCheck = maskBits % 8;

            // A prefix longer than the address, such as /40 on IPv4, makes this loop index past
            // the array; the catch turns that into false.
            for (int i = 0; i < bytesToCheck; i++)
            {
                if (ipBytes[i] != networkBytes[i]) return false;
            }

            // The bound on bytesToCheck skips the partial-byte step when the prefix covers the
            // full address, as with /32.
            if (bitsToCheck > 0 && bytesToCheck < ipBytes.Length)
            {
                // The shift is done as an int and then cut to a byte: for 4 bits, 0xFF << 4 is
                // 0xFF0, which becomes 0xF0.
                var mask = (byte)(0xFF << (8 - bitsToCheck));
                if ((ipBytes[bytesToCheck] & mask) != (networkBytes[bytesToCheck] & mask))
                    return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Проверяет, является ли IP-адрес приватным (локальным)
    /// </summary>
    private static bool IsPrivateIpAddress(System.Net.IPAddress ipAddress)
    {
        // Only IPv4 can count as private here. Any other family counts as public, which makes
        // IsInSameLocalNetworkAsync return false.
        if (ipAddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            return false;
            
        var bytes = ipAddress.GetAddressBytes();
        
        // 10.0.0.0/8
        if (bytes[0] == 10)
            return true;
        
        // 172.16.0.0/12 (172.16.x.x - 172.31.x.x)
        if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
            return true;
        
        // 192.168.0.0/16
        if (bytes[0] == 192 && bytes[1] == 168)
            return true;
        
        // 127.x.x.x (loopback)
        if (bytes[0] == 127)
            return true;
        
        // Besides the three RFC 1918 blocks, loopback 127.x.x.x counts as private, so a server on
        // the same machine passes the first LAN gate.
        return false;
    }

    /// <summary>
    /// Проверяет, является ли подключение мобильным на основе реальных замеров
    /// </summary>
    private async Task<bool> IsMobileConnectionAsync(CancellationToken cancellationToken)
    {
        // Latency is measured before bandwidth here, the reverse of the local path. A failure of
        // either makes this check false, which leaves the connection Remote; any successful call
        // still refreshes its recent-measurement field.
        try
        {
            // Измеряем реальные характеристики
            var latency = await MeasureLatencyAsync(cancellationToken);
            var bandwidth = await MeasureBandwidthAsync(cancellationToken);
            
            // Мобильное подключение определяем по высокой латентности и низкой скорости
            var isMobile = latency > 100 && bandwidth < 50; // Высокая латентность И низкая скорость
            
            // Both conditions must hold, the same rule as the first branch of
            // ClassifyNetworkTypeFromMetrics. 150 ms at 20 Mbps is mobile; 150 ms at 80 Mbps and
            // 60 ms at 20 Mbps are not.
            _logger.LogDebug("Проверка мобильного соединения: латентность {Latency} ms, пропускная способность {Bandwidth} Mbps, мобильное: {IsMobile}",
                latency, bandwidth, isMobile);
            
            return isMobile;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Классификация локальной сети по характеристикам
    /// </summary>
    private static NetworkType ClassifyLocalNetworkType(int bandwidth, int latency)
    {
        // Дополнительная классификация для локальной сети
        if (bandwidth > 500 && latency < 2)
            return NetworkType.LocalGigabit;
        
        // There is no latency limit below LocalFast. 50 Mbps at 40 ms is LocalStandard, and so is
        // 5 Mbps, because the two remaining branches return the same value.
        if (bandwidth > 100 && latency < 5)
            return NetworkType.LocalFast;
        
        if (bandwidth > 10)
            return NetworkType.LocalStandard;
        
        // Медленная локальная сеть все равно считается локальной
        return NetworkType.LocalStandard;
    }

    /// <summary>
    /// Averages two parts, each from 0 to 100, with integer division. 30 Mbps at 20 ms gives 60 and
    /// 80, so 70; 200 Mbps at 150 ms gives 100 and 0, so 50.
    /// </summary>
    private static int CalculateQualityScore(int bandwidth, int latency)
    {
        // Простая формула расчета качества на основе пропускной способности и латентности
        // Больше bandwidth = лучше, меньше latency = лучше
        
        var bandwidthScore = Math.Min(100, bandwidth * 2); // Максимум 100 за 50+ Mbps
        var latencyScore = Math.Max(0, 100 - latency); // 0 за 100+ ms, 100 за 0 ms
        
        var overallScore = (bandwidthScore + latencyScore) / 2;
        
        // For non-negative inputs both parts already lie between 0 and 100. The clamp only changes
        // the result when a negative latency pushes the latency part above 100 or a negative
        // bandwidth pulls the other part below 0.
        return Math.Max(0, Math.Min(100, overallScore));
    }

    #endregion
}
