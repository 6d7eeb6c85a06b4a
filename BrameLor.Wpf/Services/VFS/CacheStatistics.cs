namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Hits and misses of each cache level and overall.
/// </summary>
public class CacheStatistics
{
    public CacheLevel1Statistics L1Memory { get; init; } = new();
    public CacheLevel2Statistics L2Local { get; init; } = new();
    public CacheLevel3Statistics L3Network { get; init; } = new();
    public long TotalHits { get; init; }
    public long TotalMisses { get; init; }
    public double HitRatio { get; init; }
}
