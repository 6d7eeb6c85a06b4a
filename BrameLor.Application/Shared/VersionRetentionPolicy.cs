namespace BrameLor.Shared;

/// <summary>
/// Which versions of a file a cleanup keeps: the newest KeepLastVersions, and every major version
/// when KeepMajorVersions is set.
/// </summary>
public class VersionRetentionPolicy
{
    public int KeepLastVersions { get; set; } = 10;
    public bool KeepMajorVersions { get; set; } = true;
}
