using System;

namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Human-facing error text and warning instead of a raw
/// «The type initializer for 'Fsp.NativeAPI' threw an exception». Interpretation of three different shapes —
/// common <see cref="WinFspNotInstalledException"/> (when checking out
/// <see cref="VfsPassthroughFileSystem"/>) and race on <c>mountPoint</c>, which turned up between checking out
/// <see cref="WinFspPresenceDetector.IsMountPointBusy"/> and <c>FileSystemHost.Mount</c> — whereas failing to load the
/// native <c>winfsp-x64.dll</c> is a native loading error, not a lack of WinFsp.
/// </summary>
internal static class VfsStartFailureClassifier
{
    /// <summary>
    /// Walks the InnerException chain outward-in; the first typed match wins, so a wrapper's own
    /// type is tested before anything it wraps. Null chain ends return Other.
    /// </summary>
    internal static VfsStartFailureKind Classify(Exception ex)
    {
        // First navigate the chain for our typed exceptions
        for (var current = (Exception?)ex; current is not null; current = current.InnerException)
        {
            if (current is WinFspNotInstalledException)
                return VfsStartFailureKind.MissingWinFsp;

            if (current is VfsMountPointBusyException)
                return VfsStartFailureKind.MountPointBusy;

            // Any TypeInitializationException in the chain counts, not only one from
            // Fsp.NativeAPI; the check is by type, not by which type failed.
            if (current is TypeInitializationException) // Fsp.NativeAPI static constructor crashed
                return VfsStartFailureKind.NativeTypeInitialization;
        }

        // Fallback: the native WinFsp dll could not be loaded inside the chain (no dedicated type)
        for (var current = (Exception?)ex; current is not null; current = current.InnerException)
        {
            // A DllNotFoundException naming some other library stays Other.
            if (current is DllNotFoundException dll && MentionsWinFspNativeDll(dll.Message))
                return VfsStartFailureKind.NativeTypeInitialization;
        }

        return VfsStartFailureKind.Other;
    }

    /// <summary>Mentions WinFsp's native library — e.g. «winfsp-x64.dll or one of its
    /// dependencies». Without it the phrase «could not be found» is more likely to be about something else.</summary>
    internal static bool MentionsWinFspNativeDll(string? message)
    {
        // Null or empty messages never match, so a DllNotFoundException without text falls through
        // to Other.
        if (string.IsNullOrEmpty(message))
            return false;

        // Both fragments must appear; "winfsp-x64.dll" matches, while a message naming only ".dll"
        // or only "winfsp-" does not.
        return message.Contains("winfsp-", StringComparison.OrdinalIgnoreCase)
               && message.Contains(".dll", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Drive from the <see cref="VfsMountPointBusyException"/> in the chain; if the type is not there —
    /// from the 'mountPoint' fallback.</summary>
    internal static string GetBusyMountPoint(Exception ex, string fallbackMountPoint)
    {
        for (var current = (Exception?)ex; current is not null; current = current.InnerException)
        {
            if (current is VfsMountPointBusyException busy)
                return busy.MountPoint;
        }

        // Without the typed exception the fallback is formatted, e.g. " w:\\ " becomes "W:"; a
        // non-drive value comes back trimmed.
        return WinFspPresenceDetector.FormatDriveLetterForUi(fallbackMountPoint);
    }

    /// <summary>Strip one level of <see cref="AggregateException"/> or <see cref="System.Reflection.TargetInvocationException"/>.</summary>
    internal static Exception Unwrap(Exception ex)
    {
        // Only one level is stripped; an AggregateException holding several inners yields just the
        // first.
        if (ex is AggregateException aggregate && aggregate.InnerException is not null)
            return aggregate.InnerException;

        if (ex is System.Reflection.TargetInvocationException tie && tie.InnerException is not null)
            return tie.InnerException;

        return ex;
    }
}
