namespace BrameLor.Application.VFS.Common.Interfaces;

/// <summary>
/// Totals of a file cache.
/// </summary>
public class CacheStatistics
{
}
