/*
 * Builds the per-user paths the app and its update step rely on. All of them are fixed locations
 * under %LOCALAPPDATA%\BrameLor, so they do not depend on the exe location or the process's
 * current directory. Child processes and the update step get a working directory outside that
 * install tree. The marker methods record a failed update in a file in the install root, so a
 * later start can detect it and show the banner text.
 */
using System;
using System.IO;

namespace BrameLor.Wpf.Helpers;

/// <summary>Безопасные пути для дочерних процессов и UI WebView2 вне Velopack-current.</summary>
public static class VelopackSafePaths
{
    /// <summary>
    /// The banner text is shown when a failed-update marker is present.
    /// </summary>
    public const string FailedApplyBannerText = "Обновление не установлено: закройте Word/Excel/Проводник файлов и нажмите Обновить";
    public const string CurrentFolderName = "current";
    public const string FailedApplyMarkerFileName = "update-apply-pending.marker";

    /// <summary>
    /// Every other path here is derived from this root, for example the current folder is
    /// %LOCALAPPDATA%\BrameLor\current.
    /// </summary>
    public static string GetInstallRoot()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "BrameLor");
    }

    public static string GetVelopackCurrentDirectory()
    {
        return Path.Combine(GetInstallRoot(), CurrentFolderName);
    }

    public static string GetWebView2UserDataFolder()
    {
        return Path.Combine(GetInstallRoot(), "WebView2");
    }

    /// <summary>
    /// Both working-directory getters return the same directory today. Callers use the one that
    /// names their purpose.
    /// </summary>
    public static string GetChildProcessWorkingDirectory()
    {
        return GetSafeNonInstallWorkingDirectory();
    }

    public static string GetApplyWorkingDirectory()
    {
        return GetSafeNonInstallWorkingDirectory();
    }

    public static string GetFailedApplyMarkerPath()
    {
        return Path.Combine(GetInstallRoot(), FailedApplyMarkerFileName);
    }

    /// <summary>
    /// Каталог установки и каталог <c>current</c> нельзя делать рабочим каталогом процесса установщика:
    /// иначе каталог удерживается самим процессом и остаётся занят.
    /// </summary>
    public static bool IsUnsafeApplyWorkingDirectory(string? path)
    {
        // A blank path is treated as unsafe rather than as "use the default".
        if (string.IsNullOrWhiteSpace(path))
        {
            return true;
        }

        string normalized;
        try
        {
            // Paths that GetFullPath rejects, such as invalid characters, count as unsafe.
            normalized = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception)
        {
            return true;
        }

        // Both sides are normalized the same way and compared case-insensitively. For example,
        // "...\BrameLor\current\" and "...\brameLor\Current" are equal, while a subfolder of
        // current is not flagged.
        var installRoot = Path.GetFullPath(GetInstallRoot()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var currentRoot = Path.GetFullPath(GetVelopackCurrentDirectory()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        return string.Equals(normalized, installRoot, StringComparison.OrdinalIgnoreCase)
               || string.Equals(normalized, currentRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The directory is created first so the write works on a fresh profile. An existing marker is
    /// overwritten, and a null version writes an empty file. IO errors propagate to the caller,
    /// unlike in ClearFailedApplyMarker.
    /// </summary>
    public static void WriteFailedApplyMarker(string targetVersion)
    {
        var markerPath = GetFailedApplyMarkerPath();
        var directory = Path.GetDirectoryName(markerPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(markerPath, targetVersion ?? string.Empty);
    }

    /// <summary>
    /// Only the file's presence matters here, and the version text inside it is not read.
    /// </summary>
    public static bool FailedApplyMarkerExists()
    {
        return File.Exists(GetFailedApplyMarkerPath());
    }

    public static void ClearFailedApplyMarker()
    {
        var markerPath = GetFailedApplyMarkerPath();
        try
        {
            if (File.Exists(markerPath))
            {
                File.Delete(markerPath);
            }
        }
        catch (Exception)
        {
            // Best-effort cleanup: оставшийся marker не блокирует следующий запуск.
        }
    }

    /// <summary>Временный каталог (иначе профиль пользователя) — вне каталога установки.</summary>
    private static string GetSafeNonInstallWorkingDirectory()
    {
        // Trailing separators are trimmed so the result matches the form
        // IsUnsafeApplyWorkingDirectory compares against.
        var temp = Path.GetTempPath();
        if (!string.IsNullOrWhiteSpace(temp))
        {
            return Path.GetFullPath(temp).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        return Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}
