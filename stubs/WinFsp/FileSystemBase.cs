// Stand-in for the WinFsp .NET binding's Fsp.FileSystemBase: the WinFsp file-system driver is a
// device driver and is not rebuilt here. These are the members the client's drive code
// (Services/VFS/VFSOperations*) overrides and calls.
using Fsp.Interop;
using FileInfo = Fsp.Interop.FileInfo;

namespace Fsp;

public abstract class FileSystemBase
{
    public const int STATUS_SUCCESS = 0;
    public const int STATUS_UNSUCCESSFUL = unchecked((int)0xC0000001);
    public const int STATUS_INVALID_DEVICE_REQUEST = unchecked((int)0xC0000010);
    public const int STATUS_OBJECT_NAME_INVALID = unchecked((int)0xC0000033);
    public const int STATUS_OBJECT_NAME_NOT_FOUND = unchecked((int)0xC0000034);
    public const int STATUS_OBJECT_NAME_COLLISION = unchecked((int)0xC0000035);
    public const int STATUS_SHARING_VIOLATION = unchecked((int)0xC0000043);
    public const int STATUS_FILE_IS_A_DIRECTORY = unchecked((int)0xC00000BA);
    public const int STATUS_NOT_A_DIRECTORY = unchecked((int)0xC0000103);

    /// <summary>The id of the process behind the current request; without the driver, this process.</summary>
    public static int GetOperationProcessId() => Environment.ProcessId;

    public abstract int ExceptionHandler(Exception ex);
    public abstract int Init(object Host);
    public abstract int Mounted(object Host);
    public abstract void Unmounted(object Host);
    public abstract int GetVolumeInfo(out VolumeInfo VolumeInfo);
    public abstract int SetVolumeLabel(string VolumeLabel, out VolumeInfo VolumeInfo);
    public abstract int GetSecurityByName(string FileName, out uint FileAttributes, ref byte[] SecurityDescriptor);

    public abstract int CreateEx(string FileName, uint CreateOptions, uint GrantedAccess, uint FileAttributes,
        byte[] SecurityDescriptor, ulong AllocationSize, IntPtr ExtraBuffer, uint ExtraLength,
        bool ExtraBufferIsReparsePoint, out object FileNode, out object FileDesc, out FileInfo FileInfo,
        out string NormalizedName);

    public abstract int Open(string FileName, uint CreateOptions, uint GrantedAccess, out object FileNode,
        out object FileDesc, out FileInfo FileInfo, out string NormalizedName);

    public abstract int Overwrite(object FileNode, object FileDesc, uint FileAttributes, bool ReplaceFileAttributes,
        ulong AllocationSize, out FileInfo FileInfo);

    public abstract int OverwriteEx(object FileNode, object FileDesc, uint FileAttributes, bool ReplaceFileAttributes,
        ulong AllocationSize, IntPtr Ea, uint EaLength, out FileInfo FileInfo);

    public abstract void Cleanup(object FileNode, object FileDesc, string FileName, uint Flags);
    public abstract void Close(object FileNode, object FileDesc);
    public abstract int CanDelete(object FileNode, object FileDesc, string FileName);
    public abstract int SetDelete(object FileNode, object FileDesc, string FileName, bool DeleteFile);
    public abstract int Rename(object FileNode, object FileDesc, string FileName, string NewFileName, bool ReplaceIfExists);

    public abstract int Read(object FileNode, object FileDesc, IntPtr Buffer, ulong Offset, uint Length,
        out uint BytesTransferred);

    public abstract int Write(object FileNode, object FileDesc, IntPtr Buffer, ulong Offset, uint Length,
        bool WriteToEndOfFile, bool ConstrainedIo, out uint BytesTransferred, out FileInfo FileInfo);

    public abstract int Flush(object FileNode, object FileDesc, out FileInfo FileInfo);
    public abstract int GetFileInfo(object FileNode, object FileDesc, out FileInfo FileInfo);

    public abstract int SetBasicInfo(object FileNode, object FileDesc, uint FileAttributes, ulong CreationTime,
        ulong LastAccessTime, ulong LastWriteTime, ulong ChangeTime, out FileInfo FileInfo);

    public abstract int SetFileSize(object FileNode, object FileDesc, ulong NewSize, bool SetAllocationSize,
        out FileInfo FileInfo);

    public abstract bool ReadDirectoryEntry(object FileNode, object FileDesc, string Pattern, string Marker,
        ref object Context, out string FileName, out FileInfo FileInfo);

    public abstract int GetDirInfoByName(object FileNode, object FileDesc, string FileName, out string NormalizedName,
        out FileInfo FileInfo);

    public abstract int GetEa(object FileNode, object FileDesc, IntPtr Ea, uint EaLength, out uint BytesTransferred);
    public abstract int SetEa(object FileNode, object FileDesc, IntPtr Ea, uint EaLength, out FileInfo FileInfo);

    public abstract bool GetEaEntry(object FileNode, object FileDesc, ref object Context, out string EaName,
        out byte[] EaValue, out bool NeedEa);

    public abstract int SetEaEntry(object FileNode, object FileDesc, ref object Context, string EaName, byte[]? EaValue,
        bool NeedEa);
}
