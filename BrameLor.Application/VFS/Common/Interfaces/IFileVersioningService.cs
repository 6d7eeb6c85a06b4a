using BrameLor.Domain.Entities;
using BrameLor.Shared;

namespace BrameLor.Application.VFS.Common.Interfaces;

/// <summary>
/// Service for managing file versions, patches, and rollbacks.
/// Implements the patch-based versioning system.
/// </summary>
public interface IFileVersioningService
{
    /// <summary>
    /// Creates a new version of a file.
    /// Automatically determines if patch or full content should be used.
    /// </summary>
    /// <param name="file">The file to version</param>
    /// <param name="content">New file content</param>
    /// <param name="user">User creating the version</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Created file version</returns>
    Task<FileVersion> CreateVersionAsync(
        Domain.Entities.File file,
        byte[] content,
        User user,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Checks if a patch can be applied to create a new version.
    /// </summary>
    /// <param name="baseVersion">Base version to patch</param>
    /// <param name="patchData">Patch data to apply</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if patch can be applied</returns>
    Task<bool> CanApplyPatchAsync(
        FileVersion baseVersion,
        byte[] patchData,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Applies a patch to create a new file version.
    /// </summary>
    /// <param name="baseVersion">Base version to patch</param>
    /// <param name="patchData">Patch data to apply</param>
    /// <param name="user">User applying the patch</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>New file version with patch applied</returns>
    Task<FileVersion> ApplyPatchAsync(
        FileVersion baseVersion,
        byte[] patchData,
        User user,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Creates a patch between two file versions.
    /// </summary>
    /// <param name="oldVersion">Original version</param>
    /// <param name="newContent">New content</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Patch data</returns>
    Task<byte[]> CreatePatchAsync(
        FileVersion oldVersion,
        byte[] newContent,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets version history of a file.
    /// </summary>
    /// <param name="fileId">File to get history for</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of file versions ordered by version number descending</returns>
    Task<List<FileVersion>> GetVersionsAsync(
        Guid fileId,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets a specific version of a file.
    /// </summary>
    /// <param name="fileId">File ID</param>
    /// <param name="versionNumber">Version number</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>File version or null if not found</returns>
    Task<FileVersion?> GetVersionAsync(
        Guid fileId,
        int versionNumber,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets the full content of a version (reconstructs from patches if needed).
    /// </summary>
    /// <param name="version">File version to get content for</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Full file content</returns>
    Task<byte[]> GetVersionContentAsync(
        FileVersion version,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Rolls back a file to a specific version.
    /// Creates a new version that is a copy of the target version.
    /// </summary>
    /// <param name="fileId">File to rollback</param>
    /// <param name="targetVersionNumber">Version to rollback to</param>
    /// <param name="user">User performing the rollback</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>New version created by rollback</returns>
    Task<FileVersion> RollbackToVersionAsync(
        Guid fileId,
        int targetVersionNumber,
        User user,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Cleans up old versions according to retention policy.
    /// Keeps specified number of recent versions and base versions.
    /// </summary>
    /// <param name="fileId">File to cleanup</param>
    /// <param name="retentionPolicy">Retention policy</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Number of versions cleaned up</returns>
    Task<int> CleanupOldVersionsAsync(
        Guid fileId,
        VersionRetentionPolicy retentionPolicy,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Compares two versions and returns differences.
    /// </summary>
    /// <param name="oldVersionId">Older version ID</param>
    /// <param name="newVersionId">Newer version ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Version difference information</returns>
    Task<VersionDiff> CompareVersionsAsync(
        Guid oldVersionId,
        Guid newVersionId,
        CancellationToken cancellationToken = default);
}
