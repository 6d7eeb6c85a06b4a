namespace BrameLor.Application.VFS.Common.Utilities;

/// <summary>
/// Builds storage paths from virtual paths. Storage mirrors the virtual tree, so a folder move can
/// move the storage folder of the same path; each version of a file is a sibling file named
/// "name_vN.ext".
/// </summary>
public static class VFSPathGenerator
{
    /// <summary>
    /// "/Plan/Docs/a.txt", version 2 gives "Plan/Docs/a_v2.txt". With prefixProjectWhenMissing, a
    /// path outside the project's own root folder is put under it.
    /// </summary>
    public static string GenerateVersionPath(string virtualPath, string? projectName, int versionNumber, bool prefixProjectWhenMissing = true)
    {
        var path = NormalizeStoragePath(virtualPath);
        var project = NormalizeStoragePath(projectName);
        if (prefixProjectWhenMissing && project.Length > 0 &&
            !path.Equals(project, StringComparison.Ordinal) && !path.StartsWith(project + "/", StringComparison.Ordinal))
        {
            path = project + "/" + path;
        }

        var slash = path.LastIndexOf('/');
        var folder = slash >= 0 ? path[..(slash + 1)] : string.Empty;
        var name = path[(slash + 1)..];
        var extension = Path.GetExtension(name);
        var baseName = name[..(name.Length - extension.Length)];
        return $"{folder}{baseName}_v{versionNumber}{extension}";
    }

    /// <summary>
    /// Forward slashes, no empty segments, no leading or trailing slash; null gives "".
    /// </summary>
    public static string NormalizeStoragePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;

        var segments = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        return string.Join('/', segments);
    }
}
