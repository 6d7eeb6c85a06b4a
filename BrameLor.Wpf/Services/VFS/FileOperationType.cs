namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// The kind of a drive operation.
/// </summary>
public enum FileOperationType
{
    Create,
    Read,
    Write,
    Delete,
    Move,
    Lock,
    Unlock,
    GetInfo,
    ListDirectory,
    DirectoryChanged,
}
