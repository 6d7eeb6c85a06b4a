// Stand-in for the WinFsp .NET binding's Fsp.Interop structures and enums, with the fields and
// names the client's drive code uses (see stubs/WinFsp/FileSystemBase.cs).
namespace Fsp.Interop;

public struct FileInfo
{
    public uint FileAttributes;
    public ulong AllocationSize;
    public ulong FileSize;
    public ulong CreationTime;
    public ulong LastAccessTime;
    public ulong LastWriteTime;
    public ulong ChangeTime;
    public ulong IndexNumber;
    public uint HardLinks;
}

public struct VolumeInfo
{
    public ulong TotalSize;
    public ulong FreeSize;

    /// <summary>The label goes to the driver, which this stand-in does not have.</summary>
    public void SetVolumeLabel(string VolumeLabel) { }
}

/// <summary>A change notification for one path, as the drive code fills it.</summary>
public struct NotifyInfo
{
    public string FileName;
    public NotifyAction Action;
    public NotifyFilter Filter;
}

/// <summary>What happened to a path (the Windows FILE_ACTION_* values), under the names the drive code uses.</summary>
public enum NotifyAction : uint
{
    Added = 1,
    Removed = 2,
    Modified = 3,
    RenamedOldName = 4,
    RenamedNewName = 5,
    AddedFile = Added,
    RemovedFile = Removed,
    ModifiedFile = Modified,
    RenamedOldFile = RenamedOldName,
    RenamedNewFile = RenamedNewName,
    Add = Added,
    Remove = Removed,
    NotifyDel = Removed,
    NotifyMod = Modified,
}

/// <summary>Which properties changed (the Windows FILE_NOTIFY_CHANGE_* values).</summary>
[Flags]
public enum NotifyFilter : uint
{
    FileName = 0x1,
    Attributes = 0x4,
    Size = 0x8,
    LastWrite = 0x10,
}
