using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// WinFsp presence check and interpretation of driver-installation errors, shared by the VFS launcher control —
/// the check on <c>OnLaunchVfsClick</c> itself, the startup banner and the invariant banner
/// (<see cref="VfsHealthMonitor"/>) — so that the same wording appears everywhere in the same situation.
/// </summary>
internal sealed class WinFspPresenceDetector
{
    internal const string MsiDownloadUrl = "https://github.com/winfsp/winfsp/releases/download/v2.1/winfsp-2.1.25156.msi";

    internal const string ReleasesTagUrl = "https://github.com/winfsp/winfsp/releases/tag/v2.1";

    internal const string Wow6432NodeRegistryPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\WinFsp";

    /// <summary>
    /// The native DLL expected in InstallDir\bin.
    /// </summary>
    internal const string DllFileName = "winfsp-x64.dll";

    /// <summary>Reads InstallDir; the registry value alone is not enough — the native DLL must also be present.</summary>
    private readonly Func<string?> _readInstallDir;

    private readonly Func<string, bool> _fileExists;

    /// <param name="readInstallDir">For tests — instead of reading the registry. Returns InstallDir or null.</param>
    /// <param name="fileExists">For tests — instead of <see cref="File.Exists"/>.</param>
    internal WinFspPresenceDetector(Func<string?>? readInstallDir = null, Func<string, bool>? fileExists = null)
    {
        // Null delegates fall back to the real registry read and File.Exists, so the production
        // constructor takes no arguments.
        _readInstallDir = readInstallDir ?? ReadInstallDirFromRegistry;
        _fileExists = fileExists ?? File.Exists;
    }

    /// <summary>InstallDir from the registry plus the presence of <see cref="DllFileName"/> — not «is there a key».</summary>
    internal bool IsInstalled()
    {
        var installDir = _readInstallDir();
        // Null, empty or whitespace InstallDir means not installed, and the file check is skipped.
        if (string.IsNullOrWhiteSpace(installDir))
            return false;

        // For InstallDir "C:\\WinFsp\\" this checks "C:\\WinFsp\\bin\\winfsp-x64.dll"; a key left
        // behind without the DLL reports false.
        var dllPath = Path.Combine(installDir, "bin", DllFileName);
        return _fileExists(dllPath);
    }

    /// <summary>Entry point for ViewModels: uses <see cref="Default"/>.</summary>
    internal static bool IsInstalledOnThisMachine()
    {
        return Default.IsInstalled();
    }

    /// <summary>
    /// Is the drive letter VFS wants to mount occupied? Case-insensitive prefix comparison of
    /// <c>Name</c> of existing drives (<see cref="DriveInfo.GetDrives"/>) with the drive letter derived from the mount point
    /// (<see cref="TryFormatDriveLetter"/>).
    /// For a non-drive mount point — always false: there is no letter to check, and the real mount error
    /// goes through <see cref="VfsStartFailureClassifier"/>.
    /// </summary>
    /// <param name="existingDriveNames">For tests — instead of the real GetDrives.</param>
    internal static bool IsMountPointBusy(string mountPoint, System.Collections.Generic.IEnumerable<string>? existingDriveNames = null)
    {
        var letter = TryFormatDriveLetter(mountPoint);
        // Non-drive mount points always count as free, so drives are never enumerated for them.
        if (letter is null)
            return false;

        var drives = existingDriveNames ?? DriveInfo.GetDrives().Select(d => d.Name);
        // Drive names look like "W:\\", so the prefix "W:" matches it; comparison ignores case
        // because test names may be lowercase.
        return drives.Any(n => n.StartsWith(letter, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Drive from the VFS mount point (<c>"W:\\"</c>, <c>"w:"</c>, <c>"W:\\path"</c>, possibly with spaces) in the
    /// form "W:" if the mount point is a drive; otherwise — <c>null</c> (the busyness check then says «free»,
    /// which is quieter than a false «занято»).
    /// </summary>
    internal static string? TryFormatDriveLetter(string? mountPoint)
    {
        if (string.IsNullOrWhiteSpace(mountPoint))
            return null;

        var trimmed = mountPoint.Trim();

        // Accepted: single letter | letter + ':' (+ anything) — without Path.GetPathRoot,
        // which for a UNC path would pull \\server\share into the drive position.
        if (trimmed.Length >= 1 && char.IsLetter(trimmed[0]))
        {
            // Only a lone letter or a letter followed by ':' is accepted; "Wx" or
            // "\\\\server\\share" give null.
            if (trimmed.Length == 1 || trimmed[1] == ':')
            {
                // Uppercased so "w:" and "W:\\path" both yield "W:".
                var letter = char.ToUpperInvariant(trimmed[0]);
                return $"{letter}:";
            }
        }

        return null;
    }

    /// <summary>For <c>FmtConflict</c> (informational toast) and other UI lines —
    /// uppercase drive from <see cref="TryFormatDriveLetter"/> or the original string from the configuration.</summary>
    internal static string FormatDriveLetterForUi(string? mountPoint, string fallback = "диск")
    {
        if (TryFormatDriveLetter(mountPoint) is { } letter)
            return letter;

        // A non-drive value is shown trimmed as written, and only blank input falls back to the
        // default word.
        if (!string.IsNullOrWhiteSpace(mountPoint))
            return mountPoint.Trim();

        return fallback;
    }

    private static string? ReadInstallDirFromRegistry()
    {
        try
        {
            // Only the WOW6432Node key is read; a missing key or a non-string value gives null.
            return Registry.GetValue(Wow6432NodeRegistryPath, "InstallDir", null) as string;
        }
        catch
        {
            // Broken registry or policy — not a reason to crash the VFS layer.
            return null;
        }
    }

    /// <summary>
    /// Detector with real registry and file check — for control logic, banners and the invariant monitor.
    /// </summary>
    internal static WinFspPresenceDetector Default { get; } = new();
}
