using BrameLor.Application.Common.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace BrameLor.WebApi.Hubs;

/// <summary>
/// <c>/hubs/notifications</c>: the client only listens here. Each connection is reachable by its user
/// and by the client instance id it sends in <c>X-Client-Instance-Id</c>.
/// </summary>
[Authorize]
public class NotificationHub : Hub<INotificationClient>
{
    private readonly ClientInstanceConnections _instances;

    public NotificationHub(ClientInstanceConnections instances) => _instances = instances;

    public override Task OnConnectedAsync()
    {
        var header = Context.GetHttpContext()?.Request.Headers[ClientInstanceConnections.HeaderName].ToString();
        if (Guid.TryParse(header, out var instanceId))
            _instances.Add(Context.ConnectionId, instanceId);
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        _instances.Remove(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }
}
