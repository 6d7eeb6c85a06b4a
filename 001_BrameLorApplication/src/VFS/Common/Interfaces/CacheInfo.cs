namespace BrameLor.Application.VFS.Common.Interfaces;

/// <summary>
/// One cached file version.
/// </summary>
public class CacheInfo
{
    public Guid FileVersionId { get; set; }
    public long SizeBytes { get; set; }
    public CachePriority Priority { get; set; }
    public DateTime LastAccessedAt { get; set; }
}
