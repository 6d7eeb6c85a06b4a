/*
 * Sends device system info for the request identified by requestId; the token allows cancellation.
 */
namespace BrameLor.Wpf.Services;

public interface IDeviceOnlineSystemInfoReporter
{
    Task TryReportAsync(Guid requestId, CancellationToken cancellationToken);
}
