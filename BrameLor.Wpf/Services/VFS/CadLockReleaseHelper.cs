using System.IO;

namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Вспомогательная логика для отложенной RELEASE CAD-локов:
/// разбор owner-lock (.dwl / .dwl2) и принятие решения, можно ли откладывать снятие лока
/// на задержку, или нужно немедленное снятие при закрытии.
/// </summary>
public static class CadLockReleaseHelper
{
    /// <summary>
    /// Задержка перед отложенным снятием лока в ожидании owner-lock.
    /// </summary>
    public static readonly TimeSpan DeferredOwnerLockDelay = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// Возвращает ожидаемые виртуальные пути owner-lock для заблокированного
    /// DWG (.dwl и .dwl2).
    /// </summary>
    public static void GetCompanionOwnerLockPaths(string dwgPath, out string dwlPath, out string dwl2Path)
    {
        // Both outputs stay empty when the path is empty or has no base name, so callers test
        // dwlPath for emptiness to tell that no companion paths exist.
        dwlPath = string.Empty;
        dwl2Path = string.Empty;
        if (string.IsNullOrEmpty(dwgPath)) return;
        var dir = Path.GetDirectoryName(dwgPath) ?? string.Empty;
        var baseName = Path.GetFileNameWithoutExtension(dwgPath);
        if (string.IsNullOrEmpty(baseName)) return;
        // For "plans\a.dwg" this gives "plans\a.dwl" and "plans\a.dwl2"; the directory part is
        // kept so results compare equal to full virtual paths.
        dwlPath = Path.Combine(dir, baseName + ".dwl");
        dwl2Path = Path.Combine(dir, baseName + ".dwl2");
    }

    /// <summary>
    /// Возвращает true, если среди перечисленных виртуальных путей есть owner-lock
    /// соответствующего DWG: ровно `basename.dwl` либо `basename.dwl2` в той же директории.
    /// </summary>
    public static bool HasCompanionOwnerLock(string documentPath, System.Collections.Generic.IEnumerable<string> localVirtualPaths)
    {
        if (string.IsNullOrEmpty(documentPath) || localVirtualPaths is null) return false;
        // Only DWG drawings have owner-locks here; any other extension returns false without
        // scanning the list.
        if (!string.Equals(Path.GetExtension(documentPath), ".dwg", StringComparison.OrdinalIgnoreCase)) return false;

        GetCompanionOwnerLockPaths(documentPath, out var dwlPath, out var dwl2Path);
        // An empty dwlPath means no base name could be taken, so no lock file can match.
        if (string.IsNullOrEmpty(dwlPath)) return false;

        foreach (var p in localVirtualPaths)
        {
            if (string.IsNullOrEmpty(p)) continue;
            // Matching is exact on the whole path, ignoring case, so a lock for a same-named
            // drawing in another directory never counts.
            if (string.Equals(p, dwlPath, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p, dwl2Path, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Возвращает true для временных файлов сохранения AutoCAD (`atmpXXXX[.dwg]`, `sav*.tmp`).
    /// </summary>
    public static bool ShouldArmQsaveOnTempCreate(string tempFilePath)
    {
        var name = Path.GetFileName(tempFilePath);
        if (string.IsNullOrEmpty(name)) return false;
        var extension = Path.GetExtension(name);

        // An "atmp" name counts only with no extension or ".dwg"; "atmp1.bak" is not a save temp
        // file.
        if (name.StartsWith("atmp", StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrEmpty(extension) || extension.Equals(".dwg", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Path.GetExtension returns an empty string rather than null for a name without a dot, so
        // Equals is safe to call here.
        if (name.StartsWith("sav", StringComparison.OrdinalIgnoreCase)
            && extension.Equals(".tmp", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Возвращает заблокированные DWG из той же директории, что и временный файл AutoCAD.
    /// </summary>
    public static IReadOnlyList<string> GetLockedDwgsToArmForQsave(string autoCadTempPath, System.Collections.Generic.IEnumerable<string> lockedDocumentPaths)
    {
        if (string.IsNullOrEmpty(autoCadTempPath) || lockedDocumentPaths is null) return Array.Empty<string>();

        // A temp file with no directory part yields an empty tempDir, which matches only drawings
        // that also have no directory.
        var tempDir = Path.GetDirectoryName(autoCadTempPath) ?? string.Empty;
        return lockedDocumentPaths
            .Where(docPath =>
            {
                if (string.IsNullOrEmpty(docPath)) return false;
                if (!string.Equals(Path.GetExtension(docPath), ".dwg", StringComparison.OrdinalIgnoreCase)) return false;
                return string.Equals(Path.GetDirectoryName(docPath) ?? string.Empty, tempDir, StringComparison.OrdinalIgnoreCase);
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A deferred unlock is cancelled as soon as a .dwl or .dwl2 for the drawing shows up.
    /// </summary>
    public static bool ShouldCancelDeferredUnlock(string documentPath, System.Collections.Generic.IEnumerable<string> localVirtualPaths)
        => HasCompanionOwnerLock(documentPath, localVirtualPaths);
}
