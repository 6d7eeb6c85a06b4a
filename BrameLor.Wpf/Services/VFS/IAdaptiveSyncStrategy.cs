namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Chooses how a changed file is sent (whole or as a delta) from its size, the network and past results.
/// </summary>
public interface IAdaptiveSyncStrategy
{
    Task<SyncMethod> DetermineSyncMethodAsync(FileUpdateContext context, CancellationToken cancellationToken = default);
    Task<double> GetBandwidthBytesPerSecAsync(CancellationToken cancellationToken = default);
    void RecordSyncResult(SyncDecisionMetric metric);
    Task BenchmarkDeltaPatchingAsync(CancellationToken cancellationToken = default);
}
