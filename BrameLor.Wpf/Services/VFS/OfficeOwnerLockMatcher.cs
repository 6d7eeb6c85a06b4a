/*
 * Takes the path of a "~$" lock file and picks the single candidate document that the lock name
 * points to. Candidates are de-duplicated case-insensitively. Each one must sit in the same
 * directory as the lock file and share its extension. It is then tested against three name rules
 * in order, and the first rule that fits sets its mode. The method succeeds only with exactly one
 * hit. No hits or several hits return false, with a null path and mode -1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Резолв ~$файла → основной документ MS Office в том же каталоге.
/// MatchMode: 0 — полное имя после ~$; 1 — имя документа без первого символа; 2 — имя документа без двух первых символов.
/// </summary>
public static class OfficeOwnerLockMatcher
{
    public static bool TryResolveSingleLockedDocument(string ownerLockVirtualPath,
        IEnumerable<string> candidateLockedDocumentPaths,
        [NotNullWhen(true)] out string resolvedDocumentPath,
        out int matchMode)
    {
        resolvedDocumentPath = null;
        matchMode = -1;
        if (string.IsNullOrEmpty(ownerLockVirtualPath))
            return false;

        var fileName = Path.GetFileName(ownerLockVirtualPath);
        if (string.IsNullOrEmpty(fileName) || !fileName.StartsWith("~$", StringComparison.Ordinal))
            return false;

        // The part after "~$"; a bare "~$" leaves nothing to match and is rejected.
        var suffix = fileName.Length > 2 ? fileName.Substring(2) : string.Empty;
        if (string.IsNullOrEmpty(suffix))
            return false;

        // Directory, stem and extension are computed once from the lock path and compared with
        // every candidate below.
        var suffixStem = Path.GetFileNameWithoutExtension(suffix);
        var suffixExt = Path.GetExtension(suffix);
        var dir = Path.GetDirectoryName(ownerLockVirtualPath) ?? string.Empty;

        var hits = new List<(string Path, int Mode)>();
        // Distinct with the same ordinal-ignore-case comparer as the checks below, so the same
        // path in different letter case counts as one hit, not as an ambiguous pair.
        foreach (var cand in candidateLockedDocumentPaths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrEmpty(cand))
                continue;
            // A missing directory on either side becomes an empty string, so bare file names only
            // match other bare file names.
            if (!string.Equals(Path.GetDirectoryName(cand) ?? string.Empty, dir, StringComparison.OrdinalIgnoreCase))
                continue;
            var docName = Path.GetFileName(cand);
            if (string.IsNullOrEmpty(docName))
                continue;
            if (!string.Equals(Path.GetExtension(docName), suffixExt, StringComparison.OrdinalIgnoreCase))
                continue;
            var docBase = Path.GetFileNameWithoutExtension(docName);
            if (string.IsNullOrEmpty(docBase))
                continue;
            // Mode 0: "~$Report.docx" matches "Report.docx" exactly.
            if (string.Equals(suffix, docName, StringComparison.OrdinalIgnoreCase))
            {
                hits.Add((cand, 0));
                continue;
            }
            // Mode 1: "~$ocument.docx" against "Document.docx" gives the stem "ocument", which
            // equals "Document".Substring(1).
            if (docBase.Length >= 1 && string.Equals(suffixStem, docBase.Substring(1), StringComparison.OrdinalIgnoreCase))
            {
                hits.Add((cand, 1));
                continue;
            }
            // Mode 2: "~$cument.docx" against "Document.docx" matches "Document".Substring(2) =
            // "cument"; the earlier modes take priority for the same candidate.
            if (docBase.Length >= 2 && string.Equals(suffixStem, docBase.Substring(2), StringComparison.OrdinalIgnoreCase))
                hits.Add((cand, 2));
        }

        // Several hits, even in different modes, count as ambiguous and resolve nothing.
        if (hits.Count != 1)
            return false;
        resolvedDocumentPath = hits[0].Path;
        matchMode = hits[0].Mode;
        return true;
    }
}
