namespace BrameLor.Application.Common.Interfaces;

/// <summary>
/// Service for collecting application metrics (Prometheus, etc.)
/// </summary>
public interface IMetricsService
{
    // HTTP Metrics
    void IncrementHttpRequest(string method, string endpoint, int statusCode);
    /// <summary>
    /// Duration is in milliseconds, as a double.
    /// </summary>
    void RecordHttpRequestDuration(string method, string endpoint, double durationMs);
    
    // Error Metrics
    void IncrementError(string errorType);
    
    // System Metrics
    void RecordActiveConnections(int count);
    /// <summary>
    /// Size is in bytes, while the active-user figure below is a plain count.
    /// </summary>
    void RecordDatabaseSize(long sizeBytes);
    void RecordActiveUsers(int count);

    // VFS Metrics
    void IncrementVfsOperation(string operation);
    /// <summary>
    /// The byte amount is recorded per operation label.
    /// </summary>
    void RecordVfsBytes(string operation, long bytes);

    // Cache Metrics
    void IncrementCacheHit(string cacheLevel);
    void IncrementCacheMiss(string cacheLevel);

    // File Metrics
    void IncrementFileUpload(long bytes);
    /// <summary>
    /// Upload and download counters take the transferred size in bytes, not a request count.
    /// </summary>
    void IncrementFileDownload(long bytes);
    void IncrementFileOperationError(string operation, string errorType);
}
