using System.Diagnostics.Metrics;
using BrameLor.Application.Common.Interfaces;

namespace BrameLor.WebApi.Services;

/// <summary>
/// The server's counters on the runtime's metrics API (meter "BrameLor"), where any exporter or
/// `dotnet-counters monitor --counters BrameLor` reads them; the last reported sizes are gauges.
/// </summary>
public sealed class MetricsService : IMetricsService
{
    public const string MeterName = "BrameLor";

    private readonly Counter<long> _httpRequests, _errors, _vfsOperations, _vfsBytes, _cacheHits, _cacheMisses,
        _uploads, _uploadBytes, _downloads, _downloadBytes, _fileErrors;
    private readonly Histogram<double> _httpDuration;
    /// <summary>
    /// These are written with Interlocked.Exchange and read with Interlocked.Read, so a gauge
    /// callback never sees a torn 64-bit value.
    /// </summary>
    private long _activeConnections, _databaseSize, _activeUsers;

    public MetricsService(IMeterFactory meterFactory)
    {
        // The meter comes from IMeterFactory, which owns it and disposes it with the container.
        var meter = meterFactory.Create(MeterName);
        _httpRequests = meter.CreateCounter<long>("bramelor.http.requests");
        // The unit is milliseconds, and callers pass durations in milliseconds.
        _httpDuration = meter.CreateHistogram<double>("bramelor.http.request.duration", "ms");
        _errors = meter.CreateCounter<long>("bramelor.errors");
        _vfsOperations = meter.CreateCounter<long>("bramelor.vfs.operations");
        // "By" is the UCUM unit for bytes. The byte counters below use it too.
        _vfsBytes = meter.CreateCounter<long>("bramelor.vfs.bytes", "By");
        _cacheHits = meter.CreateCounter<long>("bramelor.cache.hits");
        _cacheMisses = meter.CreateCounter<long>("bramelor.cache.misses");
        _uploads = meter.CreateCounter<long>("bramelor.files.uploads");
        _uploadBytes = meter.CreateCounter<long>("bramelor.files.upload.bytes", "By");
        _downloads = meter.CreateCounter<long>("bramelor.files.downloads");
        _downloadBytes = meter.CreateCounter<long>("bramelor.files.download.bytes", "By");
        _fileErrors = meter.CreateCounter<long>("bramelor.files.errors");
        // Gauges are polled on each collection and report the last recorded value, not a sum.
        meter.CreateObservableGauge("bramelor.connections.active", () => Interlocked.Read(ref _activeConnections));
        meter.CreateObservableGauge("bramelor.database.size", () => Interlocked.Read(ref _databaseSize), "By");
        meter.CreateObservableGauge("bramelor.users.active", () => Interlocked.Read(ref _activeUsers));
    }

    /// <summary>
    /// Each distinct method, endpoint and status combination is its own time series. The series
    /// count therefore grows with the number of endpoint values.
    /// </summary>
    public void IncrementHttpRequest(string method, string endpoint, int statusCode) =>
        _httpRequests.Add(1, new("method", method), new("endpoint", endpoint), new("status", statusCode));

    public void RecordHttpRequestDuration(string method, string endpoint, double durationMs) =>
        _httpDuration.Record(durationMs, new("method", method), new("endpoint", endpoint));

    public void IncrementError(string errorType) => _errors.Add(1, new KeyValuePair<string, object?>("type", errorType));

    public void RecordActiveConnections(int count) => Interlocked.Exchange(ref _activeConnections, count);

    public void RecordDatabaseSize(long sizeBytes) => Interlocked.Exchange(ref _databaseSize, sizeBytes);

    public void RecordActiveUsers(int count) => Interlocked.Exchange(ref _activeUsers, count);

    public void IncrementVfsOperation(string operation) => _vfsOperations.Add(1, new KeyValuePair<string, object?>("operation", operation));

    public void RecordVfsBytes(string operation, long bytes) => _vfsBytes.Add(bytes, new KeyValuePair<string, object?>("operation", operation));

    public void IncrementCacheHit(string cacheLevel) => _cacheHits.Add(1, new KeyValuePair<string, object?>("level", cacheLevel));

    public void IncrementCacheMiss(string cacheLevel) => _cacheMisses.Add(1, new KeyValuePair<string, object?>("level", cacheLevel));

    public void IncrementFileUpload(long bytes)
    {
        // Upload counts and bytes carry no tags, unlike the other counters.
        _uploads.Add(1);
        _uploadBytes.Add(bytes);
    }

    public void IncrementFileDownload(long bytes)
    {
        _downloads.Add(1);
        _downloadBytes.Add(bytes);
    }

    public void IncrementFileOperationError(string operation, string errorType) =>
        _fileErrors.Add(1, new("operation", operation), new("type", errorType));
}
