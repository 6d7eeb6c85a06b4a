/*
 * Outcomes of starting the virtual drive; Started is the zero default value.
 */
namespace BrameLor.Wpf.Services.VFS;

internal enum VfsBootstrapStatus
{
    Started,
    NoLicense,
    MissingWinFsp,
    MountPointBusy,
    NeedRestart,
    OtherError
}
