/*
 * Immutable outcome of a VFS start attempt; both factory methods set only Status, leaving
 * DialogDeferred false and MountPoint and ErrorMessage null.
 */
namespace BrameLor.Wpf.Services.VFS;

internal sealed class VfsBootstrapResult
{
    internal VfsBootstrapStatus Status { get; init; }

    internal bool DialogDeferred { get; init; }

    internal string? MountPoint { get; init; }

    internal string? ErrorMessage { get; init; }

    internal static VfsBootstrapResult Started() => new() { Status = VfsBootstrapStatus.Started };

    internal static VfsBootstrapResult NoLicense() => new() { Status = VfsBootstrapStatus.NoLicense };
}
