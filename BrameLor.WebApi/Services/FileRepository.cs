using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Application.VFS.Common.Utilities;
using BrameLor.WebApi.Data;
using Microsoft.EntityFrameworkCore;
using FileEntity = BrameLor.Domain.Entities.File;

namespace BrameLor.WebApi.Services;

/// <summary>
/// Files of the virtual tree on the request's own DbContext: the entities come back tracked, with
/// their versions (and locations), project, creator, lock (and its user) and explicit permissions,
/// so a handler changes them and saves. Paths match case-insensitively in the form "/A/B".
/// </summary>
public class FileRepository : IFileRepository
{
    private readonly ApplicationDbContext _db;

    public FileRepository(ApplicationDbContext db) => _db = db;

    /// <summary>"A\B/" and "/A/B" are both "/A/B"; empty is "/".</summary>
    public static string NormalizePath(string? path) => "/" + VFSPathGenerator.NormalizeStoragePath(path);

    /// <summary>
    /// Split queries load each included collection in its own SQL statement, so versions ×
    /// locations × permissions are not multiplied into one joined result.
    /// </summary>
    private IQueryable<FileEntity> Full => _db.Files
        .Include(f => f.Versions).ThenInclude(v => v.Locations)
        .Include(f => f.Project)
        .Include(f => f.CreatedBy)
        .Include(f => f.Lock!).ThenInclude(l => l.User)
        .Include(f => f.Permissions)
        .AsSplitQuery();

    public Task<FileEntity?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) =>
        Full.FirstOrDefaultAsync(f => f.Id == id, cancellationToken);

    public Task<FileEntity?> GetByPathAsync(string path, CancellationToken cancellationToken = default)
    {
        // Both sides are lowered, so the match is case-insensitive whatever the database collation
        // is.
        var lowered = NormalizePath(path).ToLower();
        return Full.FirstOrDefaultAsync(f => f.Path.ToLower() == lowered, cancellationToken);
    }

    public async Task<List<FileEntity>> GetByFolderPathAsync(string folderPath, Guid? projectId = null, CancellationToken cancellationToken = default)
    {
        // The trailing slash keeps "/A/B" from matching "/A/BC/x". The root gives "/", which
        // matches every path.
        var prefix = NormalizePath(folderPath).TrimEnd('/') + "/";
        var files = await Under(prefix, projectId).ToListAsync(cancellationToken);
        // Only direct children are kept, and this filtering runs in memory after all descendants
        // are loaded. With prefix "/P/Docs/", "a.txt" stays and "sub/b.txt" is dropped.
        return files.Where(f => !f.Path[prefix.Length..].Contains('/')).ToList();
    }

    public Task<List<FileEntity>> GetAllFilesRecursivelyAsync(string pathPrefix, Guid? projectId = null, CancellationToken cancellationToken = default) =>
        Under(NormalizePath(pathPrefix).TrimEnd('/') + "/", projectId).ToListAsync(cancellationToken);

    public Task<List<FileEntity>> GetByProjectAsync(Guid projectId, CancellationToken cancellationToken = default) =>
        Full.Where(f => f.ProjectId == projectId).ToListAsync(cancellationToken);

    public Task<List<FileEntity>> GetByTaskAsync(Guid taskId, CancellationToken cancellationToken = default) =>
        Full.Where(f => _db.TaskFiles.Any(tf => tf.TaskId == taskId && tf.FileId == f.Id)).ToListAsync(cancellationToken);

    public Task<List<FileEntity>> SearchByNameAsync(string searchTerm, Guid? projectId = null, CancellationToken cancellationToken = default)
    {
        // A blank term matches every name.
        var term = searchTerm.Trim().ToLower();
        return Full.Where(f => f.Name.ToLower().Contains(term) && (projectId == null || f.ProjectId == projectId))
            .ToListAsync(cancellationToken);
    }

    public async Task<FileEntity> CreateAsync(FileEntity file, CancellationToken cancellationToken = default)
    {
        // This saves at once and returns the same instance, now holding any values the database
        // generated.
        _db.Files.Add(file);
        await _db.SaveChangesAsync(cancellationToken);
        return file;
    }

    public async Task UpdateAsync(FileEntity file, CancellationToken cancellationToken = default)
    {
        // Update marks every property of the graph modified. It is only needed for an entity this
        // context does not track, since tracked ones already record their changes.
        if (_db.Entry(file).State == EntityState.Detached)
            _db.Files.Update(file);
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>The row goes with its versions, lock and permissions (cascade).</summary>
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // The graph is loaded with the row, so the tracked versions, lock and permissions are
        // removed with it. An unknown id does nothing.
        var file = await Full.FirstOrDefaultAsync(f => f.Id == id, cancellationToken);
        if (file == null)
            return;
        _db.Files.Remove(file);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public Task<bool> ExistsByPathAsync(string path, CancellationToken cancellationToken = default)
    {
        var lowered = NormalizePath(path).ToLower();
        // No includes here: only existence is asked.
        return _db.Files.AnyAsync(f => f.Path.ToLower() == lowered, cancellationToken);
    }

    private IQueryable<FileEntity> Under(string prefix, Guid? projectId)
    {
        var lowered = prefix.ToLower();
        return Full.Where(f => f.Path.ToLower().StartsWith(lowered) && (projectId == null || f.ProjectId == projectId));
    }
}
