/*
 * Decides whether a VFS change event concerns the folder currently shown, by comparing the event's
 * path or its parent path with the current path after normalisation.
 */
namespace BrameLor.Wpf.Services;

/// <summary>
/// Проверка путей событий VFS для обновления текущей папки проекта.
/// </summary>
internal static class ProjectFilesWatcherPathHelper
{
    internal static bool IsCurrentFolderAffected(
        string? eventVirtualPath,
        string? eventParentVirtualPath,
        string? currentPath)
    {
        if (string.IsNullOrWhiteSpace(currentPath))
            return false;

        var current = NormalizeVfsPath(currentPath);
        if (PathsEqual(eventVirtualPath, current))
            return true;
        if (PathsEqual(eventParentVirtualPath, current))
            return true;

        return false;
    }

    internal static bool IsSameFolder(string? virtualPath, string? currentPath)
    {
        if (string.IsNullOrWhiteSpace(currentPath) || string.IsNullOrWhiteSpace(virtualPath))
            return false;

        return PathsEqual(virtualPath, NormalizeVfsPath(currentPath));
    }

    private static string NormalizeVfsPath(string path)
    {
        // Backslashes become slashes and trailing slashes are dropped, so \Docs\ and /Docs/ both
        // give /Docs; a root that trims to nothing becomes /.
        var normalized = path.Replace('\\', '/').TrimEnd('/');
        return normalized.Length == 0 ? "/" : normalized;
    }

    private static bool PathsEqual(string? candidate, string currentNormalized)
    {
        if (string.IsNullOrWhiteSpace(candidate))
            return false;

        // Comparison ignores case, so /Docs matches /docs; blank candidates never match.
        return string.Equals(
            NormalizeVfsPath(candidate),
            currentNormalized,
            StringComparison.OrdinalIgnoreCase);
    }
}
