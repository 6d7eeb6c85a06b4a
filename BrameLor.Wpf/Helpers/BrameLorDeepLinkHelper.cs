/*
 * Builds and recognises BrameLor deep links to tasks and project files: the Build methods produce
 * URLs under a given base with an optional sanitized display name in the query, while TryParse
 * reads one link and FindMatches scans free text. Both readers take the GUID and raw query from
 * the two regexes and then use TryExtractQuery for the file, name and title parameters, and
 * display names pass through the same sanitizers when building and when reading.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace BrameLor.Wpf.Helpers;

/// <summary>
/// Разбор и сборка глубоких ссылок BrameLor (задачи и файлы сущности).
/// </summary>
public static class BrameLorDeepLinkHelper
{
    private const string GuidPattern = "[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}";
    private const int MaxDisplayNameLength = 120;

    /// <summary>Ссылка на файл проекта.</summary>
    private static readonly Regex FileLinkRegex = new Regex(
        $@"(?<![A-Za-z0-9])(?:https?://[^\s<>""']+?/)?(?:app/)?files/({GuidPattern})(?:\?([^\s<>""'#]*))?",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Both patterns accept an optional http(s) prefix and an optional app/ segment before files/
    /// or tasks/ and a hyphenated GUID; the lookbehind rejects a match glued to a preceding letter
    /// or digit, so myfiles/&lt;guid&gt; is not a link. Group 1 is the GUID, group 2 the query
    /// without '?' and fragment.
    /// </summary>
    private static readonly Regex TaskLinkRegex = new Regex(
        $@"(?<![A-Za-z0-9])(?:https?://[^\s<>""']+?/)?(?:app/)?tasks/({GuidPattern})(?:\?([^\s<>""'#]*))?",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static string BuildTaskUrl(string mobileAppBase, Guid taskId, string? taskTitle = null)
    {
        if (string.IsNullOrWhiteSpace(mobileAppBase))
            throw new ArgumentException("База MobileApp URL не задана.", nameof(mobileAppBase));

        var url = $"{mobileAppBase.TrimEnd('/')}/tasks/{taskId:D}";
        var displayTitle = SanitizeDisplayNameForQuery(taskTitle);
        if (displayTitle is not null)
            url += "?title=" + Uri.EscapeDataString(displayTitle);

        return url;
    }

    /// <summary>Ссылка на файл проекта.</summary>
    public static string BuildFileUrl(string mobileAppBase, Guid fileId, string? fileName = null)
    {
        if (string.IsNullOrWhiteSpace(mobileAppBase))
            throw new ArgumentException("База MobileApp URL не задана.", nameof(mobileAppBase));

        var url = $"{mobileAppBase.TrimEnd('/')}/files/{fileId:D}";
        var safeName = SanitizeFileNameForQuery(fileName);
        if (safeName is not null)
            url += "?name=" + Uri.EscapeDataString(safeName);

        return url;
    }

    /// <summary>Устаревший вызов — ссылка строится как на файл проекта.</summary>
    public static string BuildTaskFileUrl(string mobileAppBase, Guid taskId, Guid fileId, string? fileName = null) =>
        BuildFileUrl(mobileAppBase, fileId, fileName);

    /// <summary>Подпись ссылки: имя файла, название задачи, иначе «Задача» или «Файл».</summary>
    public static string FormatLinkDisplayText(Guid? fileId, string? fileName, string? taskTitle = null)
    {
        // Precedence is file name, then task title, then a fixed label chosen by whether a file id
        // was supplied.
        var safeFileName = SanitizeFileNameForQuery(fileName);
        if (safeFileName is not null)
            return safeFileName;

        var safeTaskTitle = SanitizeDisplayNameForQuery(taskTitle);
        if (safeTaskTitle is not null)
            return safeTaskTitle;

        if (fileId is null)
            return "Задача";

        return "Файл";
    }

    public static bool TryParse(string? text, out Guid taskId, out Guid? fileId)
    {
        taskId = default;
        fileId = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var trimmed = text.Trim();

        // File links are tried first and return with taskId left as Guid.Empty; a task link may
        // still carry a file id through its file= query parameter.
        var fileMatch = FileLinkRegex.Match(trimmed);
        if (fileMatch.Success && Guid.TryParse(fileMatch.Groups[1].Value, out var fid))
        {
            fileId = fid;
            return true;
        }

        var taskMatch = TaskLinkRegex.Match(trimmed);
        if (!taskMatch.Success)
            return false;

        if (!Guid.TryParse(taskMatch.Groups[1].Value, out taskId))
            return false;

        // Only the file parameter of a task link's query is used here; name and title are ignored.
        var query = TryExtractQuery(taskMatch.Groups[2].Value);
        fileId = query.FileId;
        return true;
    }

    /// <summary>Находит все глубокие ссылки в тексте (не пересекающиеся).</summary>
    public static IEnumerable<BrameLorDeepLinkMatch> FindMatches(string? text)
    {
        if (string.IsNullOrEmpty(text))
            yield break;

        var found = new List<BrameLorDeepLinkMatch>();

        // Both regexes scan the whole text independently, so candidates can overlap; candidates
        // whose GUID fails to parse are dropped.
        foreach (Match m in FileLinkRegex.Matches(text))
        {
            if (!Guid.TryParse(m.Groups[1].Value, out var fid))
                continue;
            var query = TryExtractQuery(m.Groups[2].Value);
            found.Add(new BrameLorDeepLinkMatch(m.Index, m.Length, m.Value, null, fid, query.FileName, null));
        }

        foreach (Match m in TaskLinkRegex.Matches(text))
        {
            if (!Guid.TryParse(m.Groups[1].Value, out var tid))
                continue;
            var query = TryExtractQuery(m.Groups[2].Value);
            found.Add(new BrameLorDeepLinkMatch(m.Index, m.Length, m.Value, tid, query.FileId, query.FileName, query.TaskTitle));
        }

        found.Sort((a, b) => a.Index.CompareTo(b.Index));
        var lastEnd = 0;
        foreach (var match in found)
        {
            // After sorting by start, a candidate beginning before the end of the last accepted
            // one is skipped: matches at 0 with length 50 and at 10 yield only the first.
            if (match.Index < lastEnd)
                continue;
            yield return match;
            lastEnd = match.Index + match.Length;
        }
    }

    /// <summary>Краткое имя файла для query (без пути и управляющих символов).</summary>
    public static string? SanitizeFileNameForQuery(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return null;

        // Backslashes become slashes so Path.GetFileName keeps only the last segment:
        // C:\docs\plan.pdf yields plan.pdf.
        var normalized = fileName.Trim().Replace('\\', '/');
        return SanitizeDisplayNameForQuery(Path.GetFileName(normalized));
    }

    /// <summary>Короткое отображаемое имя (файл или задача) для query.</summary>
    public static string? SanitizeDisplayNameForQuery(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var trimmed = value.Trim();
        var sb = new StringBuilder(Math.Min(trimmed.Length, MaxDisplayNameLength));
        foreach (var ch in trimmed)
        {
            if (char.IsControl(ch))
                continue;
            // Control characters are dropped rather than counted, and the result stops at 120 kept
            // characters; text made only of control characters ends as null.
            if (sb.Length >= MaxDisplayNameLength)
                break;
            sb.Append(ch);
        }

        return sb.Length > 0 ? sb.ToString() : null;
    }

    private static (Guid? FileId, string? FileName, string? TaskTitle) TryExtractQuery(string queryWithoutQuestion)
    {
        Guid? fileId = null;
        string? fileName = null;
        string? taskTitle = null;
        if (string.IsNullOrWhiteSpace(queryWithoutQuestion))
            return (null, null, null);

        foreach (var part in queryWithoutQuestion.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            // Parts without '=' or with an empty key (eq 0) are skipped; for repeated keys the
            // last one wins, except that an invalid file GUID leaves an earlier valid one in
            // place.
            if (eq <= 0)
                continue;

            var key = part.Substring(0, eq).Trim();
            var value = Uri.UnescapeDataString(part.Substring(eq + 1).Trim());

            if (string.Equals(key, "file", StringComparison.OrdinalIgnoreCase))
            {
                if (Guid.TryParse(value, out var fid))
                    fileId = fid;
            }
            else if (string.Equals(key, "name", StringComparison.OrdinalIgnoreCase))
            {
                fileName = SanitizeFileNameForQuery(value);
            }
            else if (string.Equals(key, "title", StringComparison.OrdinalIgnoreCase))
            {
                taskTitle = SanitizeDisplayNameForQuery(value);
            }
        }

        return (fileId, fileName, taskTitle);
    }
}
