/*
 * Offers three file searches: a query with optional project and extension filters, an advanced
 * request object, and suggestions for a partial query.
 */
using BrameLor.Application.VFS.Common.DTOs;

namespace BrameLor.Application.VFS.Common.Interfaces;

/// <summary>Абстракция поиска файлов.</summary>
public interface IFileSearchService
{
    /// <summary>
    /// From and size page the results, defaulting to the first 20.
    /// </summary>
    Task<FileSearchResult> SearchFilesAsync(
        string query,
        Guid? projectId = null,
        string[]? fileExtensions = null,
        int from = 0,
        int size = 20,
        CancellationToken cancellationToken = default);

    Task<FileSearchResult> AdvancedSearchAsync(
        AdvancedFileSearchRequest searchRequest,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// MaxSuggestions defaults to 10.
    /// </summary>
    Task<IEnumerable<string>> GetSearchSuggestionsAsync(
        string partialQuery,
        int maxSuggestions = 10,
        CancellationToken cancellationToken = default);
}
