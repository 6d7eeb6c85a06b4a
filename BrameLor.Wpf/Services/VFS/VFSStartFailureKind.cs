/*
 * Kinds of virtual drive start failure; None is the zero default value.
 */
namespace BrameLor.Wpf.Services.VFS;

internal enum VfsStartFailureKind
{
    None,
    MissingWinFsp,
    MountPointBusy,
    NativeTypeInitialization,
    Other
}
