namespace BrameLor.Application.Devices;

/// <summary>
/// Аргументы вызова <c>ReportOnlineSystemInfo</c> на <c>MessengerHub</c>.
/// </summary>
public sealed class DeviceOnlineSystemInfoReportRequest
{
    public Guid RequestId { get; set; }

    /// <summary>
    /// Starts as an empty report, so Report is not null unless it is set to null.
    /// </summary>
    public DeviceOnlineSystemInfoReport Report { get; set; } = new();
}
