namespace BrameLor.Wpf.Services.TimeTracking;

/// <summary>
/// The files opened on the drive during the current tracking interval.
/// </summary>
public interface IVfsFileActivityTracker
{
    void BeginInterval(DateTime intervalStart);
    bool TryRecordFileOpened(string virtualPath, string fileName, Guid? projectId);
    VfsFileActivitySnapshot? GetLastFileInInterval(DateTime from, DateTime to);
}
