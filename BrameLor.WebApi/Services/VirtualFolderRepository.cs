using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Domain.Entities;
using BrameLor.WebApi.Data;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.WebApi.Services;

/// <summary>
/// Folders of the virtual tree (a project's root folder is "/{project name}") on the request's own
/// DbContext, tracked, with their creator; writes are saved at once. Paths match case-insensitively.
/// A created folder drops its parent's cached listing, as a new project's root folder is made here
/// and nothing else refreshes the drive's root.
/// </summary>
public class VirtualFolderRepository : IVirtualFolderRepository
{
    private readonly ApplicationDbContext _db;
    private readonly IL3CacheService _cache;

    public VirtualFolderRepository(ApplicationDbContext db, IL3CacheService cache)
    {
        _db = db;
        _cache = cache;
    }

    /// <summary>
    /// Every read includes the creator and is tracked, so returned folders can be changed and saved
    /// through UpdateAsync.
    /// </summary>
    private IQueryable<VirtualFolder> Folders => _db.VirtualFolders.Include(f => f.CreatedBy);

    public Task<VirtualFolder?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) =>
        Folders.FirstOrDefaultAsync(f => f.Id == id, cancellationToken);

    public Task<VirtualFolder?> GetByPathAsync(string path, CancellationToken cancellationToken = default)
    {
        // The path is normalized as CreateAsync stores it, then lowered on both sides for a
        // case-insensitive match.
        var lowered = FileRepository.NormalizePath(path).ToLower();
        return Folders.FirstOrDefaultAsync(f => f.Path.ToLower() == lowered, cancellationToken);
    }

    /// <summary>
    /// A null parent selects root folders. A null projectId means any project.
    /// </summary>
    public Task<List<VirtualFolder>> GetChildFoldersAsync(Guid? parentFolderId, Guid? projectId = null, CancellationToken cancellationToken = default) =>
        Folders.Where(f => f.ParentFolderId == parentFolderId && (projectId == null || f.ProjectId == projectId)).ToListAsync(cancellationToken);

    public Task<List<VirtualFolder>> GetByProjectAsync(Guid projectId, CancellationToken cancellationToken = default) =>
        Folders.Where(f => f.ProjectId == projectId).ToListAsync(cancellationToken);

    public Task<List<VirtualFolder>> GetRootFoldersAsync(Guid? projectId = null, CancellationToken cancellationToken = default) =>
        GetChildFoldersAsync(null, projectId, cancellationToken);

    /// <summary>The folder and its ancestors, root first.</summary>
    public async Task<List<VirtualFolder>> GetFolderHierarchyAsync(Guid folderId, CancellationToken cancellationToken = default)
    {
        var chain = new List<VirtualFolder>();
        // Walks up the parents one query per level. It stops at a missing parent or at a folder
        // already in the chain, so a ParentFolderId cycle ends instead of looping. Insert(0) puts
        // the root first.
        for (var folder = await GetByIdAsync(folderId, cancellationToken); folder != null && chain.All(f => f.Id != folder.Id);
             folder = folder.ParentFolderId is { } parentId ? await GetByIdAsync(parentId, cancellationToken) : null)
            chain.Insert(0, folder);
        return chain;
    }

    public Task<List<VirtualFolder>> SearchByNameAsync(string searchTerm, Guid? projectId = null, CancellationToken cancellationToken = default)
    {
        // Case-insensitive substring match on the trimmed term. An empty term matches every
        // folder.
        var term = searchTerm.Trim().ToLower();
        return Folders.Where(f => f.Name.ToLower().Contains(term) && (projectId == null || f.ProjectId == projectId)).ToListAsync(cancellationToken);
    }

    public async Task<VirtualFolder> CreateAsync(VirtualFolder virtualFolder, CancellationToken cancellationToken = default)
    {
        virtualFolder.Path = FileRepository.NormalizePath(virtualFolder.Path);
        _db.VirtualFolders.Add(virtualFolder);
        await _db.SaveChangesAsync(cancellationToken);
        // The parent path is everything before the last '/'. "/Alpha/Docs" invalidates "/Alpha",
        // and a project root "/Alpha" invalidates the empty string, the drive's root. This runs
        // only after the save succeeds.
        await _cache.InvalidateFolderByPathAsync(virtualFolder.Path[..virtualFolder.Path.LastIndexOf('/')], cancellationToken);
        return virtualFolder;
    }

    public async Task UpdateAsync(VirtualFolder virtualFolder, CancellationToken cancellationToken = default)
    {
        // Only a detached folder is attached with Update. A tracked one is saved as it is, with
        // only its changed properties.
        if (_db.Entry(virtualFolder).State == EntityState.Detached)
            _db.VirtualFolders.Update(virtualFolder);
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Recursive also removes every folder and file row under the folder's path (deepest first);
    /// otherwise the folder must already be empty, as the caller removes its children first.
    /// </summary>
    public async Task DeleteAsync(Guid id, bool recursive = false, CancellationToken cancellationToken = default)
    {
        var folder = await _db.VirtualFolders.FirstOrDefaultAsync(f => f.Id == id, cancellationToken);
        if (folder == null)
            return;
        if (recursive)
        {
            // The trailing '/' keeps "/Alpha" from matching "/Alphabet".
            var prefix = folder.Path.ToLower() + "/";
            _db.Files.RemoveRange(await _db.Files.Where(f => f.Path.ToLower().StartsWith(prefix)).ToListAsync(cancellationToken));
            var below = await _db.VirtualFolders.Where(f => f.Path.ToLower().StartsWith(prefix)).ToListAsync(cancellationToken);
            // Deepest first, saved one at a time, so no folder is removed while a child row still
            // refers to it. The file removals go out with the first of these saves.
            foreach (var child in below.OrderByDescending(f => f.Path.Length))
            {
                _db.VirtualFolders.Remove(child);
                await _db.SaveChangesAsync(cancellationToken);
            }
        }
        _db.VirtualFolders.Remove(folder);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public Task<bool> ExistsByPathAsync(string path, CancellationToken cancellationToken = default)
    {
        var lowered = FileRepository.NormalizePath(path).ToLower();
        return _db.VirtualFolders.AnyAsync(f => f.Path.ToLower() == lowered, cancellationToken);
    }

    /// <summary>
    /// Counts direct child folders only. Files in the folder are not checked.
    /// </summary>
    public Task<bool> HasChildrenAsync(Guid folderId, CancellationToken cancellationToken = default) =>
        _db.VirtualFolders.AnyAsync(f => f.ParentFolderId == folderId, cancellationToken);
}
