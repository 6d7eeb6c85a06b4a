using BrameLor.Domain.Entities;

namespace BrameLor.Application.VFS.Common.Interfaces;

/// <summary>
/// Repository interface for virtual folder data access.
/// </summary>
public interface IVirtualFolderRepository
{
    /// <summary>
    /// Gets a virtual folder by its unique identifier.
    /// </summary>
    Task<VirtualFolder?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets a virtual folder by its path.
    /// </summary>
    Task<VirtualFolder?> GetByPathAsync(string path, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets child folders of a parent folder.
    /// </summary>
    Task<List<VirtualFolder>> GetChildFoldersAsync(Guid? parentFolderId, Guid? projectId = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets all virtual folders within a specific project.
    /// </summary>
    Task<List<VirtualFolder>> GetByProjectAsync(Guid projectId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets root folders (folders without parent).
    /// </summary>
    Task<List<VirtualFolder>> GetRootFoldersAsync(Guid? projectId = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets the complete folder hierarchy for a given folder ID.
    /// </summary>
    Task<List<VirtualFolder>> GetFolderHierarchyAsync(Guid folderId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Searches for folders by name pattern.
    /// </summary>
    Task<List<VirtualFolder>> SearchByNameAsync(string searchTerm, Guid? projectId = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Creates a new virtual folder.
    /// </summary>
    Task<VirtualFolder> CreateAsync(VirtualFolder virtualFolder, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Updates an existing virtual folder.
    /// </summary>
    Task UpdateAsync(VirtualFolder virtualFolder, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Deletes a virtual folder.
    /// </summary>
    Task DeleteAsync(Guid id, bool recursive = false, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Checks if a folder with the given path exists.
    /// </summary>
    Task<bool> ExistsByPathAsync(string path, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Checks if a folder has any child folders.
    /// </summary>
    Task<bool> HasChildrenAsync(Guid folderId, CancellationToken cancellationToken = default);
}
