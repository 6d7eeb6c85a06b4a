namespace BrameLor.Application.Tasks.Common;

/// <summary>
/// Exact, case-insensitive file name match: with an extension the whole name must match, without
/// one only the name's base (without its extension).
/// </summary>
public static class FileNameMatchingHelper
{
    public static bool MatchesFileName(string fileName, string query, bool hasExtension)
    {
        var candidate = hasExtension ? fileName : Path.GetFileNameWithoutExtension(fileName);
        return string.Equals(candidate, query.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
