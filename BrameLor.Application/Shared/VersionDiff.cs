namespace BrameLor.Shared;

/// <summary>
/// How two versions of a file differ.
/// </summary>
public class VersionDiff
{
    public int OldVersionNumber { get; set; }
    public int NewVersionNumber { get; set; }
    public long SizeDifference { get; set; }
    public bool ContentChanged { get; set; }
}
