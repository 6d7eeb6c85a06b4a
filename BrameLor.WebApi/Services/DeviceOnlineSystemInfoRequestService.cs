using System.Collections.Concurrent;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Devices;
using BrameLor.WebApi.Hubs;
using Microsoft.AspNetCore.SignalR;

namespace BrameLor.WebApi.Services;

/// <summary>
/// Asks one connected client instance for its system report through <c>/hubs/notifications</c> and
/// waits, in this process's memory, until the client posts it to
/// <c>api/v1/device-online-system-info/report</c> or the timeout passes (then null).
/// </summary>
public class DeviceOnlineSystemInfoRequestService : IDeviceOnlineSystemInfoRequestService
{
    private readonly IHubContext<NotificationHub, INotificationClient> _hub;
    private readonly ClientInstanceConnections _instances;
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<DeviceOnlineSystemInfoReport>> _pending = new();

    public DeviceOnlineSystemInfoRequestService(IHubContext<NotificationHub, INotificationClient> hub, ClientInstanceConnections instances)
    {
        _hub = hub;
        _instances = instances;
    }

    public async Task<DeviceOnlineSystemInfoReport?> TryRequestAsync(Guid targetClientInstanceId, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var connections = _instances.ConnectionsOf(targetClientInstanceId);
        if (connections.Count == 0)
            return null;

        var requestId = Guid.NewGuid();
        // Continuations run asynchronously, so TryComplete's caller does not run the waiting
        // request's code inline.
        var reply = new TaskCompletionSource<DeviceOnlineSystemInfoReport>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The request is registered before the hub call, so a report that arrives at once still
        // finds it.
        _pending[requestId] = reply;
        try
        {
            // Every connection of the instance is asked. The first report completes the wait and
            // later ones are ignored.
            await _hub.Clients.Clients(connections).RequestDeviceOnlineSystemInfo(requestId, targetClientInstanceId);
            // Only the timeout becomes null. A cancellation propagates to the caller as an
            // exception.
            return await reply.Task.WaitAsync(timeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            return null;
        }
        finally
        {
            // The request is removed on every outcome, so a report arriving later finds nothing.
            _pending.TryRemove(requestId, out _);
        }
    }

    /// <summary>
    /// This returns false for an unknown or already removed id, and for a request that was already
    /// answered.
    /// </summary>
    public bool TryComplete(Guid requestId, DeviceOnlineSystemInfoReport report) =>
        _pending.TryGetValue(requestId, out var reply) && reply.TrySetResult(report);
}
