namespace BrameLor.Application.VFS.Common.Interfaces;

/// <summary>
/// One cached file version.
/// </summary>
public class CacheInfo
{
}
