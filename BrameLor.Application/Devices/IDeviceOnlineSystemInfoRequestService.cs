namespace BrameLor.Application.Devices;

/// <summary>
/// Запрос отчёта о системе с конкретного подключённого клиента по SignalR.
/// Ожидание ответа только в памяти API (очередь конкретного процесса).
/// </summary>
public interface IDeviceOnlineSystemInfoRequestService
{
    /// <summary>
    /// A null result means no report arrived. The wait is held only in this process, so the reply
    /// must reach this same instance through TryComplete.
    /// </summary>
    Task<DeviceOnlineSystemInfoReport?> TryRequestAsync(
        Guid targetClientInstanceId,
        TimeSpan timeout,
        CancellationToken cancellationToken);

    /// <summary>Доставить ответ от хаба в ожидающий <see cref="TryRequestAsync"/> в этом процессе.</summary>
    bool TryComplete(Guid requestId, DeviceOnlineSystemInfoReport report);
}
