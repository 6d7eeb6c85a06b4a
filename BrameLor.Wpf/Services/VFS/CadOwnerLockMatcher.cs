/*
 * Maps an owner-lock path (.dwl or .dwl2) back to the single locked drawing it belongs to. The
 * lock's suffix is swapped for .dwg, then candidates are kept only if they sit in the same
 * directory and carry exactly that file name, compared case-insensitively.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Детерминированное сопоставление owner-lock (.dwl / .dwl2)
/// с заблокированным DWG в той же директории.
/// </summary>
public static class CadOwnerLockMatcher
{
    public static bool TryResolveSingleLockedDocument(
        string? ownerLockVirtualPath,
        IEnumerable<string> candidateLockedDocumentPaths,
        [NotNullWhen(true)] out string? resolvedDocumentPath)
    {
        resolvedDocumentPath = null;
        if (string.IsNullOrEmpty(ownerLockVirtualPath)) return false;

        var fileName = Path.GetFileName(ownerLockVirtualPath);
        if (string.IsNullOrEmpty(fileName)) return false;

        string drawingFileName;
        if (fileName.EndsWith(".dwl2", StringComparison.OrdinalIgnoreCase))
        {
            // Example: "Plan.dwl2" loses its last five characters, giving "Plan", then "Plan.dwg";
            // "Plan.dwl" loses four for the same result.
            drawingFileName = fileName[..^5] + ".dwg";
        }
        else if (fileName.EndsWith(".dwl", StringComparison.OrdinalIgnoreCase))
        {
            drawingFileName = fileName[..^4] + ".dwg";
        }
        else
        {
            return false;
        }

        var lockDir = Path.GetDirectoryName(ownerLockVirtualPath) ?? string.Empty;
        // Duplicates are removed first, so one path listed twice in different letter case counts
        // as a single match.
        var matches = candidateLockedDocumentPaths
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(docPath =>
            {
                if (string.IsNullOrEmpty(docPath)) return false;
                if (!string.Equals(Path.GetDirectoryName(docPath) ?? string.Empty, lockDir, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                var name = Path.GetFileName(docPath);
                return !string.IsNullOrEmpty(name)
                    && string.Equals(name, drawingFileName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Path.GetExtension(name), ".dwg", StringComparison.OrdinalIgnoreCase);
            })
            .ToList();

        // Zero matches and several matches both fail, and the out value stays null.
        if (matches.Count != 1) return false;

        resolvedDocumentPath = matches[0];
        return true;
    }
}
