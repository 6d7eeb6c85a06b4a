/*
 * Holds one snapshot of client system metrics. Each metric is nullable, so the client can leave
 * out values it did not measure.
 */
namespace BrameLor.Application.Devices;

/// <summary>
/// Состояние системы, отправленное Online-клиентом (WPF) по каналу <c>SignalR</c> (<c>ReportOnlineSystemInfo</c>).
/// </summary>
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
    /// Defaults to the UTC time at which the object is created, and keeps that value unless the
    /// sender assigns one.
    /// </summary>
    public DateTime ReportedAtUtc { get; set; } = DateTime.UtcNow;
}
