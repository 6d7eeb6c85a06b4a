namespace BrameLor.Application.Common.Interfaces;

/// <summary>
/// Управление дочерними процессами мониторинга: Prometheus, Elasticsearch, Kibana.
/// Процессы запускаются бэкендом при старте и завершаются при выходе.
/// </summary>
public interface IMonitoringProcessManager
{
    /// <summary>
    /// Called when the backend starts, and StopAllAsync is called when it exits.
    /// </summary>
    Task StartAllAsync();
    Task StopAllAsync();
    Dictionary<string, bool> GetStatus();
}
