/*
 * Decides whether a file name looks like a temporary or service file, using name and extension
 * patterns grouped by the kind of program that produces them. IsTemporaryFile runs five group
 * checks and stops at the first match. GetTemporaryFileCategory runs the same checks in a
 * different order, with AutoCAD first, to return a label. Each check reduces its input to the bare
 * name with Path.GetFileName and compares case-insensitively. The system check also searches the
 * whole input path for two folder names. The rules overlap, so "~abc.tmp" matches the Office,
 * archive and system checks, and its category depends only on check order.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Утилита для распознавания временных и сервисных файлов (AutoCAD, Office, архиваторы и др.).
/// </summary>
public static class TemporaryFileDetector
{
    /// <summary>
    /// Ровно 8 шестнадцатеричных символов (имя без расширения).
    /// </summary>
    private static readonly Regex HexFilePattern = new("^[0-9A-Fa-f]{8}$", RegexOptions.Compiled);

    /// <summary>
    /// Определяет, является ли файл временным по имени и расширению.
    /// </summary>
    public static bool IsTemporaryFile(string fileName)
    {
        // Null, empty and whitespace-only input is never temporary; the individual checks below
        // have no whitespace guard of their own.
        if (string.IsNullOrWhiteSpace(fileName))
            return false;

        // Short-circuit OR, so later checks run only when earlier ones fail.
        return IsAutoCADTemporaryFile(fileName) ||
               IsOfficeTemporaryFile(fileName) ||
               IsArchiveTemporaryFile(fileName) ||
               IsPDFTemporaryFile(fileName) ||
               IsSystemTemporaryFile(fileName);
    }

    /// <summary>
    /// Определяет, является ли файл временным файлом MS Office.
    /// Признаки: ~$*, ~WR*.tmp, ~WR*.tmp.*, ppt*.tmp, *.tmp (кроме sav*), *.laccdb, *.ldb, hex без расширения, ~*.asd
    /// </summary>
    public static bool IsOfficeTemporaryFile(string fileName)
    {
        var name = Path.GetFileName(fileName);
        if (string.IsNullOrEmpty(name))
            return false;

        // Any "~$" name counts, including the owner lock files that OfficeOwnerLockMatcher
        // resolves back to their documents.
        if (name.StartsWith("~$", StringComparison.OrdinalIgnoreCase))
            return true;
        if (name.StartsWith("~WR", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
            return true;
        // Covers names where ".tmp" is followed by a further extension, such as
        // "~WRD0001.tmp.docx", which the EndsWith test above misses.
        if (name.StartsWith("~WR", StringComparison.OrdinalIgnoreCase) && name.Contains(".tmp.", StringComparison.OrdinalIgnoreCase))
            return true;
        if ((name.StartsWith("ppt", StringComparison.OrdinalIgnoreCase) || name.StartsWith("PowerPoint Temp", StringComparison.OrdinalIgnoreCase)) &&
            name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
            return true;
        var stem = Path.GetFileNameWithoutExtension(name);
        // "1A2B3C4D" matches; "1A2B3C4D.dat" fails because it has an extension, and "1A2B3C4G"
        // fails the regex.
        if (stem.Length == 8 && !Path.HasExtension(name) && HexFilePattern.IsMatch(stem))
            return true;

        var ext = Path.GetExtension(name);
        // Every other ".tmp" name counts as Office, which also captures many names the archive,
        // PDF and system checks look for.
        if (ext.Equals(".tmp", StringComparison.OrdinalIgnoreCase))
        {
            // sav*.tmp относится к AutoCAD
            if (name.StartsWith("sav", StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }
        if (ext.Equals(".laccdb", StringComparison.OrdinalIgnoreCase) || ext.Equals(".ldb", StringComparison.OrdinalIgnoreCase))
            return true;
        // Requires both the "~" prefix and ".asd"; a plain "backup.asd" does not match.
        if (name.StartsWith("~", StringComparison.OrdinalIgnoreCase) && ext.Equals(".asd", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    /// <summary>
    /// Определяет, является ли файл временным файлом AutoCAD.
    /// Признаки: atmp*, atmp*.dwg, sav*.tmp, *.bak, *.ac$, *.dwl, *.dwl2, *.sv$, plot*.log
    /// </summary>
    public static bool IsAutoCADTemporaryFile(string fileName)
    {
        var name = Path.GetFileName(fileName);
        if (string.IsNullOrEmpty(name))
            return false;

        var ext = Path.GetExtension(name);

        // An "atmp" name counts only with no extension or ".dwg"; "atmp1.txt" falls through to the
        // extension rules below.
        if (name.StartsWith("atmp", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrEmpty(ext) || ext.Equals(".dwg", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        if (name.StartsWith("sav", StringComparison.OrdinalIgnoreCase) && ext.Equals(".tmp", StringComparison.OrdinalIgnoreCase))
            return true;

        // Every remaining rule needs an extension, so extensionless names stop here.
        if (string.IsNullOrEmpty(ext))
            return false;

        if (ext.Equals(".bak", StringComparison.OrdinalIgnoreCase))
            return true;
        if (ext.Equals(".ac$", StringComparison.OrdinalIgnoreCase))
            return true;
        if (ext.Equals(".dwl", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".dwl2", StringComparison.OrdinalIgnoreCase))
            return true;
        if (ext.Equals(".sv$", StringComparison.OrdinalIgnoreCase))
            return true;
        // Matches log names such as "plot_A1.log", but not other ".log" files.
        if (name.StartsWith("plot", StringComparison.OrdinalIgnoreCase) &&
            ext.Equals(".log", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    /// <summary>
    /// Определяет, является ли файл временным файлом архиватора (WinRAR, 7-Zip и др.).
    /// </summary>
    public static bool IsArchiveTemporaryFile(string fileName)
    {
        var name = Path.GetFileName(fileName);
        // Path.GetExtension on the full input gives the same extension as on the bare name.
        var ext = Path.GetExtension(fileName);
        if (string.IsNullOrEmpty(name))
            return false;

        if (ext.Equals(".~tmp", StringComparison.OrdinalIgnoreCase) ||
            (name.StartsWith("~", StringComparison.OrdinalIgnoreCase) && ext.Equals(".tmp", StringComparison.OrdinalIgnoreCase)))
            return true;
        if (name.StartsWith("7z", StringComparison.OrdinalIgnoreCase) && ext.Equals(".tmp", StringComparison.OrdinalIgnoreCase))
            return true;
        if (name.StartsWith("wz", StringComparison.OrdinalIgnoreCase) && ext.Equals(".tmp", StringComparison.OrdinalIgnoreCase))
            return true;
        if (name.Contains("extract", StringComparison.OrdinalIgnoreCase) && ext.Equals(".tmp", StringComparison.OrdinalIgnoreCase))
            return true;

        // Whole archive extensions whose last character is "#", for example ".7z#".
        if (ext.Length >= 3 && ext.EndsWith("#", StringComparison.Ordinal))
        {
            if (ext.Equals(".zi#", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".ra#", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".7z#", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".gz#", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".ta#", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        // Drops the last character and lowercases the rest, so ".r#1" becomes ".r#" and matches.
        // ".rar" becomes ".ra" and does not. Length of at least 3 keeps a dot and one more
        // character after the slice.
        if (ext.Length >= 3)
        {
            var extWithoutHash = ext[..^1].ToLowerInvariant();
            if (extWithoutHash == ".z#" || extWithoutHash == ".r#" || extWithoutHash == ".7#" ||
                extWithoutHash == ".g#" || extWithoutHash == ".t#")
                return true;
        }

        return false;
    }

    /// <summary>
    /// Определяет, является ли файл временным файлом PDF-редактора (Foxit, PDF-XChange).
    /// </summary>
    public static bool IsPDFTemporaryFile(string fileName)
    {
        var name = Path.GetFileName(fileName);
        var ext = Path.GetExtension(fileName);
        if (string.IsNullOrEmpty(name))
            return false;

        // A "~" prefix on a ".pdf" name, e.g. "~report.pdf", is treated as an editor working copy.
        if (name.StartsWith("~", StringComparison.OrdinalIgnoreCase) && ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            return true;
        // Any ".tmp" name containing "pdf" anywhere, e.g. "mypdf_01.tmp".
        if (ext.Equals(".tmp", StringComparison.OrdinalIgnoreCase) && name.Contains("pdf", StringComparison.OrdinalIgnoreCase))
            return true;
        if (name.StartsWith("~Foxit", StringComparison.OrdinalIgnoreCase) && ext.Equals(".tmp", StringComparison.OrdinalIgnoreCase))
            return true;
        if (name.Contains("PDFX", StringComparison.OrdinalIgnoreCase) && ext.Equals(".tmp", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    /// <summary>
    /// Определяет, является ли файл временным системным файлом Windows или macOS.
    /// </summary>
    public static bool IsSystemTemporaryFile(string fileName)
    {
        var name = Path.GetFileName(fileName);
        if (string.IsNullOrEmpty(name))
            return false;

        if (name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("ehthumbs.db", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("ehthumbs_vista.db", StringComparison.OrdinalIgnoreCase))
            return true;
        if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
            return true;
        if (name.Equals(".DS_Store", StringComparison.OrdinalIgnoreCase) || name.Equals("._.DS_Store", StringComparison.OrdinalIgnoreCase))
            return true;
        // Any name starting with "._" counts, not just "._.DS_Store".
        if (name.StartsWith("._", StringComparison.OrdinalIgnoreCase))
            return true;
        // Tested on the full input rather than the bare name, so every file anywhere under a
        // "$RECYCLE.BIN" folder matches.
        if (fileName.Contains("$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase))
            return true;
        if (name.StartsWith("~DF", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
            return true;
        // Also a full-path test: any file inside a "System Volume Information" folder matches.
        if (fileName.Contains("System Volume Information", StringComparison.OrdinalIgnoreCase))
            return true;

        var ext = Path.GetExtension(fileName);
        // Any ".lock" extension matches, with or without the "~" prefix.
        if (ext.Equals(".lock", StringComparison.OrdinalIgnoreCase) ||
            (name.StartsWith("~", StringComparison.OrdinalIgnoreCase) && ext.Equals(".lock", StringComparison.OrdinalIgnoreCase)))
            return true;
        if (name.StartsWith("~", StringComparison.OrdinalIgnoreCase) && ext.Equals(".tmp", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    /// <summary>
    /// Возвращает категорию временного файла (для логирования/диагностики).
    /// </summary>
    public static string GetTemporaryFileCategory(string fileName)
    {
        // Order sets the label when rules overlap: "sav1.tmp" is "AutoCAD", while "~x.tmp" is "MS
        // Office", because the Office check precedes the archive and system checks. The labels are
        // Russian display strings, and unmatched names fall through to the last return.
        if (IsAutoCADTemporaryFile(fileName)) return "AutoCAD";
        if (IsOfficeTemporaryFile(fileName)) return "MS Office";
        if (IsArchiveTemporaryFile(fileName)) return "Архиватор";
        if (IsPDFTemporaryFile(fileName)) return "PDF Редактор";
        if (IsSystemTemporaryFile(fileName)) return "Система Windows/macOS";
        return "Неизвестная категория";
    }
}
