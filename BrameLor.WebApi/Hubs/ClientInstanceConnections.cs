using System.Collections.Concurrent;

namespace BrameLor.WebApi.Hubs;

/// <summary>
/// Which notifications-hub connections belong to which client instance (the client's
/// <c>X-Client-Instance-Id</c>), so a request can reach one instance and a change can skip its sender.
/// </summary>
public class ClientInstanceConnections
{
    public const string HeaderName = "X-Client-Instance-Id";

    private readonly ConcurrentDictionary<string, Guid> _instanceByConnection = new();

    public void Add(string connectionId, Guid instanceId) => _instanceByConnection[connectionId] = instanceId;

    public void Remove(string connectionId) => _instanceByConnection.TryRemove(connectionId, out _);

    public IReadOnlyList<string> ConnectionsOf(Guid instanceId) =>
        _instanceByConnection.Where(c => c.Value == instanceId).Select(c => c.Key).ToList();
}
