namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Counters of the drive's operations since it was mounted.
/// </summary>
public class VFSStatistics
{
    public long ActiveOperations { get; set; }
    public long TotalOperations { get; set; }
    public long ReadOperations { get; set; }
    public long WriteOperations { get; set; }
    public long CreateOperations { get; set; }
    public long DeleteOperations { get; set; }
    public long TotalBytesTransferred { get; set; }
    public TimeSpan Uptime { get; set; }
    public double AverageOperationTimeMs { get; set; }
}
