using BrameLor.Domain.Entities;

namespace BrameLor.Application.VFS.Common.Interfaces;

/// <summary>
/// Repository interface for file version data access.
/// </summary>
public interface IFileVersionRepository
{
    /// <summary>
    /// Gets a file version by its unique identifier.
    /// </summary>
    Task<FileVersion?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets the latest version of a file.
    /// </summary>
    Task<FileVersion?> GetLatestVersionAsync(Guid fileId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets a specific version by file ID and version number.
    /// </summary>
    Task<FileVersion?> GetVersionAsync(Guid fileId, int versionNumber, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets all versions of a file ordered by version number descending.
    /// </summary>
    Task<List<FileVersion>> GetVersionsAsync(Guid fileId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets version history of a file.
    /// </summary>
    Task<List<FileVersion>> GetVersionHistoryAsync(Guid fileId, int? limit = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets versions within a specific range.
    /// </summary>
    Task<List<FileVersion>> GetVersionRangeAsync(Guid fileId, int fromVersion, int toVersion, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets the next version number for a file.
    /// </summary>
    Task<int> GetNextVersionNumberAsync(Guid fileId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Creates a new file version.
    /// </summary>
    Task<FileVersion> CreateAsync(FileVersion fileVersion, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Updates an existing file version.
    /// </summary>
    Task UpdateAsync(FileVersion fileVersion, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Deletes a file version.
    /// </summary>
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets version by hash (for deduplication).
    /// </summary>
    Task<FileVersion?> GetByHashAsync(Guid fileId, string fileHash, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Adds a new file version.
    /// </summary>
    Task AddAsync(FileVersion fileVersion, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets all versions belonging to a file.
    /// </summary>
    Task<List<FileVersion>> GetByFileIdAsync(Guid fileId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets a version of a file by its version number.
    /// </summary>
    Task<FileVersion?> GetByVersionNumberAsync(Guid fileId, int versionNumber, CancellationToken cancellationToken = default);
}
