// Stand-in for the WinFsp .NET binding's Fsp.FileSystemBase: the WinFsp file-system driver is a
// device driver and is not rebuilt here. These are the members the client's drive code
// (Services/VFS/VFSOperations*) overrides and calls; the defaults answer "not supported".
using Fsp.Interop;
using FileInfo = Fsp.Interop.FileInfo;

namespace Fsp;

public class FileSystemBase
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

    public virtual int ExceptionHandler(Exception ex) => STATUS_UNSUCCESSFUL;
    public virtual int Init(object Host) => STATUS_SUCCESS;
    public virtual int Mounted(object Host) => STATUS_SUCCESS;
    public virtual void Unmounted(object Host) { }

    public virtual int GetVolumeInfo(out VolumeInfo VolumeInfo)
    {
        VolumeInfo = default;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int SetVolumeLabel(string VolumeLabel, out VolumeInfo VolumeInfo)
    {
        VolumeInfo = default;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int GetSecurityByName(string FileName, out uint FileAttributes, ref byte[] SecurityDescriptor)
    {
        FileAttributes = 0;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int CreateEx(string FileName, uint CreateOptions, uint GrantedAccess, uint FileAttributes,
        byte[] SecurityDescriptor, ulong AllocationSize, IntPtr ExtraBuffer, uint ExtraLength,
        bool ExtraBufferIsReparsePoint, out object FileNode, out object FileDesc, out FileInfo FileInfo,
        out string NormalizedName)
    {
        FileNode = FileDesc = null!;
        FileInfo = default;
        NormalizedName = null!;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int Open(string FileName, uint CreateOptions, uint GrantedAccess, out object FileNode,
        out object FileDesc, out FileInfo FileInfo, out string NormalizedName)
    {
        FileNode = FileDesc = null!;
        FileInfo = default;
        NormalizedName = null!;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int Overwrite(object FileNode, object FileDesc, uint FileAttributes, bool ReplaceFileAttributes,
        ulong AllocationSize, out FileInfo FileInfo)
    {
        FileInfo = default;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int OverwriteEx(object FileNode, object FileDesc, uint FileAttributes, bool ReplaceFileAttributes,
        ulong AllocationSize, IntPtr Ea, uint EaLength, out FileInfo FileInfo)
        => Overwrite(FileNode, FileDesc, FileAttributes, ReplaceFileAttributes, AllocationSize, out FileInfo);

    public virtual void Cleanup(object FileNode, object FileDesc, string FileName, uint Flags) { }
    public virtual void Close(object FileNode, object FileDesc) { }
    public virtual int CanDelete(object FileNode, object FileDesc, string FileName) => STATUS_INVALID_DEVICE_REQUEST;
    public virtual int SetDelete(object FileNode, object FileDesc, string FileName, bool DeleteFile)
        => STATUS_INVALID_DEVICE_REQUEST;
    public virtual int Rename(object FileNode, object FileDesc, string FileName, string NewFileName, bool ReplaceIfExists)
        => STATUS_INVALID_DEVICE_REQUEST;

    public virtual int Read(object FileNode, object FileDesc, IntPtr Buffer, ulong Offset, uint Length,
        out uint BytesTransferred)
    {
        BytesTransferred = 0;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int Write(object FileNode, object FileDesc, IntPtr Buffer, ulong Offset, uint Length,
        bool WriteToEndOfFile, bool ConstrainedIo, out uint BytesTransferred, out FileInfo FileInfo)
    {
        BytesTransferred = 0;
        FileInfo = default;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int Flush(object FileNode, object FileDesc, out FileInfo FileInfo)
    {
        FileInfo = default;
        return STATUS_SUCCESS;
    }

    public virtual int GetFileInfo(object FileNode, object FileDesc, out FileInfo FileInfo)
    {
        FileInfo = default;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int SetBasicInfo(object FileNode, object FileDesc, uint FileAttributes, ulong CreationTime,
        ulong LastAccessTime, ulong LastWriteTime, ulong ChangeTime, out FileInfo FileInfo)
    {
        FileInfo = default;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int SetFileSize(object FileNode, object FileDesc, ulong NewSize, bool SetAllocationSize,
        out FileInfo FileInfo)
    {
        FileInfo = default;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual bool ReadDirectoryEntry(object FileNode, object FileDesc, string Pattern, string Marker,
        ref object Context, out string FileName, out FileInfo FileInfo)
    {
        FileName = null!;
        FileInfo = default;
        return false;
    }

    public virtual int GetDirInfoByName(object FileNode, object FileDesc, string FileName, out string NormalizedName,
        out FileInfo FileInfo)
    {
        NormalizedName = null!;
        FileInfo = default;
        return STATUS_OBJECT_NAME_NOT_FOUND;
    }

    public virtual int GetEa(object FileNode, object FileDesc, IntPtr Ea, uint EaLength, out uint BytesTransferred)
    {
        BytesTransferred = 0;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int SetEa(object FileNode, object FileDesc, IntPtr Ea, uint EaLength, out FileInfo FileInfo)
    {
        FileInfo = default;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual bool GetEaEntry(object FileNode, object FileDesc, ref object Context, out string EaName,
        out byte[] EaValue, out bool NeedEa)
    {
        EaName = null!;
        EaValue = null!;
        NeedEa = false;
        return false;
    }

    public virtual int SetEaEntry(object FileNode, object FileDesc, ref object Context, string EaName, byte[]? EaValue,
        bool NeedEa) => STATUS_INVALID_DEVICE_REQUEST;
}
