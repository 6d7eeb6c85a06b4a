/*
 * Gathers a one-off snapshot of this machine's state and posts it to the server as a reply tied to
 * a request id. TryReportAsync builds the report, wraps it with the id and posts camel-cased JSON.
 * Every failure, including cancellation and error responses, ends in at most a debug log.
 * BuildReportAsync fills each metric in its own try block, so one failing probe leaves only that
 * field null. The CPU counter is created once and reused across reports.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Principal;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.Services;

public interface IDeviceOnlineSystemInfoReporter
{
    Task TryReportAsync(Guid requestId, CancellationToken cancellationToken);
}

public sealed class DeviceOnlineSystemInfoReporter : IDeviceOnlineSystemInfoReporter
{
    private readonly HttpClient _httpClient;
    private readonly IConfiguration _configuration;
    private readonly ILogger<DeviceOnlineSystemInfoReporter> _logger;
    private readonly IClientIdentityService _clientIdentityService;

    private PerformanceCounter? _cpuCounter;

    public DeviceOnlineSystemInfoReporter(
        HttpClient httpClient,
        IConfiguration configuration,
        ILogger<DeviceOnlineSystemInfoReporter> logger,
        IClientIdentityService clientIdentityService)
    {
        _httpClient = httpClient;
        _configuration = configuration;
        _logger = logger;
        _clientIdentityService = clientIdentityService;
    }

    public async Task TryReportAsync(Guid requestId, CancellationToken cancellationToken)
    {
        // An empty id leaves nothing to reply to, so no report is built or sent.
        if (requestId == Guid.Empty)
            return;

        try
        {
            var report = await BuildReportAsync(cancellationToken);
            var payload = new DeviceOnlineSystemInfoReportRequest
            {
                RequestId = requestId,
                Report = report
            };

            // The relative path resolves against the HttpClient's BaseAddress. The camel-case
            // policy turns names such as ClientInstanceId into clientInstanceId.
            var response = await _httpClient.PostAsJsonAsync(
                "api/v1/device-online-system-info/report",
                payload,
                new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
                },
                cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogDebug(
                    "OnlineSystemInfo report: сервер вернул {Status}. Body={Body}",
                    response.StatusCode,
                    body);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Не удалось отправить online system info report (best-effort).");
        }
    }

    private async Task<DeviceOnlineSystemInfoReport> BuildReportAsync(CancellationToken cancellationToken)
    {
        var instanceId = _clientIdentityService.GetClientInstanceId();
        var version = _clientIdentityService.GetClientVersion();

        string? windowsUser;
        try
        {
            windowsUser = WindowsIdentity.GetCurrent()?.Name;
        }
        catch
        {
            windowsUser = Environment.UserDomainName + "\\" + Environment.UserName;
        }

        long? uptimeMinutes = null;
        try
        {
            // TickCount64 counts milliseconds since system start, so this is machine uptime in
            // whole minutes: 125,999 ms gives 2.
            uptimeMinutes = Environment.TickCount64 / 60000L;
        }
        catch
        {
        }

        double? memoryUsagePercent = null;
        try
        {
            // Без нативных P/Invoke: берём общую память/доступную память через ComputerInfo.
            var ci = new Microsoft.VisualBasic.Devices.ComputerInfo();
            var total = (double)ci.TotalPhysicalMemory;
            var avail = (double)ci.AvailablePhysicalMemory;
            if (total > 0)
            {
                // Example: 16 GiB total with 4 GiB available gives 75 percent used.
                var usedPercent = ((total - avail) / total) * 100.0;
                memoryUsagePercent = Math.Clamp(usedPercent, 0.0, 100.0);
            }
        }
        catch
        {
            // Best-effort.
        }

        var cpuUsagePercent = await TryGetCpuUsagePercentAsync(cancellationToken);

        long? cacheSizeMb = null;
        try
        {
            // В текущей конфигурации клиента есть настройки размера кэша VFS;
            // используем их как приближение текущего размера кэша на устройстве.
            var l1 = _configuration.GetValue<int>("VFS:Cache:L1MemoryCacheSizeMB", 256);
            var l2 = _configuration.GetValue<int>("VFS:Cache:L2LocalCacheSizeMB", 2048);
            // Sums the configured limits, using 256 and 2048 when the keys are absent, so the
            // default result is 2304. A value that cannot convert to int throws and leaves the
            // field null.
            cacheSizeMb = (long)l1 + l2;
        }
        catch
        {
        }

        // Request rate, average response time and error count are not measured here and are always
        // sent as null. ReportedAtUtc is stamped at build time.
        return new DeviceOnlineSystemInfoReport
        {
            ClientInstanceId = instanceId,
            ClientVersion = version,
            WindowsUser = windowsUser,
            CpuUsagePercent = cpuUsagePercent,
            MemoryUsagePercent = memoryUsagePercent,
            CacheSizeMB = cacheSizeMb,
            RequestsPerSecond = null,
            AvgApiResponseTimeMs = null,
            ErrorsLastHour = null,
            UptimeMinutes = uptimeMinutes,
            ReportedAtUtc = DateTime.UtcNow
        };
    }

    private async Task<double?> TryGetCpuUsagePercentAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Kept in a field so that later reports reuse this counter instead of creating a new
            // one each time.
            _cpuCounter ??= new PerformanceCounter("Processor", "% Processor Time", "_Total");

            // Первое значение часто 0 (нужно несколько выборок).
            _cpuCounter.NextValue();
            // The second sample reflects CPU use over this 250 ms window. Cancellation during the
            // wait is caught below and yields null instead of ending the report.
            await Task.Delay(250, cancellationToken);
            var v = _cpuCounter.NextValue();

            // v может быть NaN в редких случаях.
            if (double.IsNaN(v) || double.IsInfinity(v))
                return null;

            // Rounded to one decimal, for example 37.46 becomes 37.5, then held within 0 to 100.
            return Math.Clamp(Math.Round(v, 1), 0.0, 100.0);
        }
        catch
        {
            return null;
        }
    }
}

public sealed class DeviceOnlineSystemInfoReportRequest
{
    public Guid RequestId { get; set; }

    /// <summary>
    /// Defaults to an empty report, so Report is not null after construction.
    /// </summary>
    public DeviceOnlineSystemInfoReport Report { get; set; } = new();
}

public sealed class DeviceOnlineSystemInfoReport
{
    public Guid ClientInstanceId { get; set; }
    public string? ClientVersion { get; set; }
    public string? WindowsUser { get; set; }

    public double? CpuUsagePercent { get; set; }
    public double? MemoryUsagePercent { get; set; }
    public long? CacheSizeMB { get; set; }
    public double? RequestsPerSecond { get; set; }
    public double? AvgApiResponseTimeMs { get; set; }
    public int? ErrorsLastHour { get; set; }
    public long? UptimeMinutes { get; set; }

    /// <summary>
    /// The default only covers instances built elsewhere; BuildReportAsync sets its own value.
    /// </summary>
    public DateTime ReportedAtUtc { get; set; } = DateTime.UtcNow;
}
