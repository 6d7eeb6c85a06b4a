using System.Text;
using System.Text.RegularExpressions;

namespace BrameLor.Wpf.Services.TimeTracking;

/// <summary>
/// Finds the document's file name in a window title: "Report.docx - Word", "Microsoft Excel -
/// Book1.xlsx", "Autodesk AutoCAD 2024 - [Plan.dwg]", "*notes.txt - Notepad", "C:\Docs\plan.pdf -
/// Adobe Acrobat". The title is cut at the separators between document and application; the
/// shortest leading part that ends in a file extension wins, then the shortest trailing one. With
/// no extension anywhere, the part before the first separator is taken as a name without extension
/// ("Report - Word"); a title without separator and without extension names no file.
/// </summary>
public sealed class WindowTitleFileNameParser
{
    private static readonly Regex Separator = new(@"\s+[-–—|•●]\s+", RegexOptions.Compiled);

    /// <summary>An extension holds up to 8 letters or digits, at least one a letter (".2" of "v1.2" is none).</summary>
    private static readonly Regex Extension = new(@"^\.(?=\p{N}*\p{L})[\p{L}\p{N}]{1,8}$", RegexOptions.Compiled);

    /// <summary>Marks editors append to the document's name: "[Compatibility Mode]", "(Read-Only)", ...</summary>
    private static readonly Regex StatusMark = new(
        @"\s*(\[[^\[\]]*\]|\((только для чтения|read-only|режим совместимости|compatibility mode|защищенный просмотр|protected view)\))$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly char[] InvalidNameChars = ['<', '>', ':', '"', '|', '?', '*'];

    public ParsedWindowFile? Parse(string? windowTitle)
    {
        if (string.IsNullOrWhiteSpace(windowTitle))
            return null;

        var title = windowTitle.Trim();
        var separators = Separator.Matches(title);
        var prefixes = separators.Select(m => title[..m.Index]);
        var suffixes = separators.Reverse().Select(m => title[(m.Index + m.Length)..]);
        var candidates = prefixes.Concat(suffixes).Append(title).Select(NormalizeFileNameForLookup);

        var withExtension = candidates.FirstOrDefault(c => IsFileName(c) && HasFileExtension(c));
        if (withExtension is not null)
            return new ParsedWindowFile(windowTitle, withExtension, Path.GetFileNameWithoutExtension(withExtension), true);

        if (separators.Count == 0)
            return null;
        var name = NormalizeFileNameForLookup(title[..separators[0].Index]);
        return IsFileName(name) ? new ParsedWindowFile(windowTitle, name, name, false) : null;
    }

    /// <summary>
    /// The bare file name as the server's lookups compare it: unsaved marks ("*", "●") and status
    /// marks cut, brackets around the whole name and any folder path removed, Unicode composed.
    /// </summary>
    public static string NormalizeFileNameForLookup(string fileName)
    {
        var name = fileName.Trim().TrimStart('*', '●', '•', ' ').TrimEnd('*', ' ');
        if (name.Length > 1 && name[0] == '[' && name[^1] == ']')
            name = name[1..^1].Trim();
        string previous;
        do
        {
            previous = name;
            name = StatusMark.Replace(name, string.Empty).TrimEnd('*', ' ');
        } while (name != previous);

        name = name[(name.LastIndexOfAny(['\\', '/']) + 1)..].Trim();
        return name.Normalize(NormalizationForm.FormC);
    }

    private static bool HasFileExtension(string name) =>
        Path.GetFileNameWithoutExtension(name).Trim().Length > 0 && Extension.IsMatch(Path.GetExtension(name));

    private static bool IsFileName(string name) =>
        name.Length > 0 && name.IndexOfAny(InvalidNameChars) < 0 && !name.Any(char.IsControl);
}
