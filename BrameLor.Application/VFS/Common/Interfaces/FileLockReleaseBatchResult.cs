namespace BrameLor.Application.VFS.Common.Interfaces;

/// <summary>
/// How many locks a batch release freed and how many it could not.
/// </summary>
public class FileLockReleaseBatchResult
{
    public int ReleasedCount { get; set; }
    public int FailedCount { get; set; }
}
