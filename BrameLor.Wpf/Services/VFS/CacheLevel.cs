namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// The cache levels: L1 in memory, L2 on the local disk, L3 on the network.
/// </summary>
public enum CacheLevel
{
    L1,
    L2,
    L3,
}
