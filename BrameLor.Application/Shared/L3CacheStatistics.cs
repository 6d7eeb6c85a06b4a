namespace BrameLor.Shared;

/// <summary>
/// Fill of the server's L3 cache.
/// </summary>
public class L3CacheStatistics
{
    public long UsedBytes { get; set; }
    public long LimitBytes { get; set; }
    public double FillPercent { get; set; }
    public long EntryCount { get; set; }
}
