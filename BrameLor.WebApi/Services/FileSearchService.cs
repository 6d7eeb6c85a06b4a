using System.Diagnostics;
using System.Text.RegularExpressions;
using BrameLor.Application.VFS.Common;
using BrameLor.Application.VFS.Common.DTOs;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.WebApi.Data;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.WebApi.Services;

/// <summary>
/// File search over the database: every word of the query must occur in the file's name or path
/// (case-insensitive), optionally within one project and among some extensions; names first.
/// </summary>
public class FileSearchService : IFileSearchService
{
    private readonly ApplicationDbContext _db;

    public FileSearchService(ApplicationDbContext db) => _db = db;

    public async Task<FileSearchResult> SearchFilesAsync(string query, Guid? projectId = null, string[]? fileExtensions = null, int from = 0, int size = 20, CancellationToken cancellationToken = default)
    {
        var watch = Stopwatch.StartNew();
        // Results are read-only, so no tracking. A null project searches all projects.
        var files = _db.Files.AsNoTracking().Where(f => projectId == null || f.ProjectId == projectId);
        // Each word adds its own Where, so all words must occur. Only spaces separate words, and
        // an empty query filters nothing. Words are matched against Path.
        foreach (var word in (query ?? string.Empty).ToLower().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            files = files.Where(f => f.Path.ToLower().Contains(word));
        // " .PDF" becomes "PDF", blank entries are dropped, and escaping makes "c++" match
        // literally. If nothing remains, no extension filter applies.
        var extensions = (fileExtensions ?? []).Select(e => e.Trim().TrimStart('.')).Where(e => e.Length > 0).Select(Regex.Escape).ToList();
        if (extensions.Count > 0)
        {
            // ["pdf","docx"] gives \.(pdf|docx)$, which is matched against the end of the name.
            var pattern = $@"\.({string.Join('|', extensions)})$";
            files = files.Where(f => Regex.IsMatch(f.Name, pattern, RegexOptions.IgnoreCase));
        }

        // Counted before paging, so TotalCount covers every match.
        var total = await files.LongCountAsync(cancellationToken);
        var page = await files
            .OrderBy(f => f.Name.ToLower().Contains((query ?? string.Empty).Trim().ToLower()) ? 0 : 1).ThenBy(f => f.Name)
            .Skip(Math.Max(0, from)).Take(Math.Clamp(size, 1, 200))
            .Select(f => new ProjectFileMatchDto { FileId = f.Id, FileName = f.Name, VirtualPath = f.Path, ProjectId = f.ProjectId ?? Guid.Empty, ProjectName = f.Project!.Name })
            .ToListAsync(cancellationToken);
        return new FileSearchResult { Files = page, TotalCount = total, SearchTimeMs = watch.ElapsedMilliseconds };
    }

    public Task<FileSearchResult> AdvancedSearchAsync(AdvancedFileSearchRequest searchRequest, CancellationToken cancellationToken = default) =>
        SearchFilesAsync(searchRequest.Query, searchRequest.ProjectId, searchRequest.FileExtensions, searchRequest.From, searchRequest.Size, cancellationToken);

    public async Task<IEnumerable<string>> GetSearchSuggestionsAsync(string partialQuery, int maxSuggestions = 10, CancellationToken cancellationToken = default)
    {
        // An empty prefix suggests the first names in alphabetical order.
        var prefix = (partialQuery ?? string.Empty).Trim().ToLower();
        return await _db.Files.AsNoTracking().Where(f => f.Name.ToLower().StartsWith(prefix))
            .Select(f => f.Name).Distinct().OrderBy(n => n).Take(Math.Max(1, maxSuggestions)).ToListAsync(cancellationToken);
    }
}
