// Stand-in for the WinFsp .NET binding's Fsp.FileSystemHost: it keeps the volume settings the
// drive code sets, and Mount reports that the WinFsp driver is absent, as the real binding does
// when its native library cannot be loaded.
using Fsp.Interop;

namespace Fsp;

public class FileSystemHost : IDisposable
{
    public FileSystemHost(FileSystemBase FileSystem)
    {
    }

    public ushort SectorSize { get; set; }
    public ushort SectorsPerAllocationUnit { get; set; }
    public ulong VolumeCreationTime { get; set; }
    public uint VolumeSerialNumber { get; set; }
    public uint FileInfoTimeout { get; set; }
    public bool CaseSensitiveSearch { get; set; }
    public bool CasePreservedNames { get; set; }
    public bool UnicodeOnDisk { get; set; }
    public bool PersistentAcls { get; set; }
    public bool ReparsePoints { get; set; }
    public bool ReparsePointsAccessCheck { get; set; }
    public bool NamedStreams { get; set; }
    public bool ExtendedAttributes { get; set; }
    public bool WslFeatures { get; set; }
    public bool SupportsPosixUnlinkRename { get; set; }
    public bool PostCleanupWhenModifiedOnly { get; set; }
    public bool PostDispositionWhenNecessaryOnly { get; set; }
    public bool PassQueryDirectoryFileName { get; set; }
    public bool RejectIrpPriorToTransact0 { get; set; }

    /// <summary>Mounting needs the WinFsp driver, which this stand-in does not have.</summary>
    public int Mount(string MountPoint, byte[]? SecurityDescriptor = null, bool Synchronized = false, uint DebugLog = 0)
    {
        throw new DllNotFoundException(
            "Unable to load DLL 'winfsp-x64.dll': the WinFsp driver is not present (stand-in build).");
    }

    public string MountPoint() => string.Empty;

    public void Unmount() { }

    public int NotifyBegin(uint Timeout) => FileSystemBase.STATUS_INVALID_DEVICE_REQUEST;
    public int Notify(NotifyInfo[] NotifyInfoArray) => FileSystemBase.STATUS_INVALID_DEVICE_REQUEST;
    public int NotifyEnd() => FileSystemBase.STATUS_INVALID_DEVICE_REQUEST;

    public void Dispose() { }
}
