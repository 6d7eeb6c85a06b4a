using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Domain.Entities;
using BrameLor.WebApi.Data;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.WebApi.Services;

/// <summary>
/// Versions of a file on the request's own DbContext, tracked, with their locations and creator.
/// A version stored by a handler that wrote only its NasPath gets its location recorded (the
/// storage and that path) when it is read as the latest or by number, as download links need one.
/// </summary>
public class FileVersionRepository : IFileVersionRepository
{
    private readonly ApplicationDbContext _db;
    private readonly IStorageAdapter _storage;

    public FileVersionRepository(ApplicationDbContext db, IStorageAdapter storage)
    {
        _db = db;
        _storage = storage;
    }

    private IQueryable<FileVersion> Versions => _db.FileVersions.Include(v => v.Locations).Include(v => v.CreatedBy);

    public Task<FileVersion?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) =>
        Versions.FirstOrDefaultAsync(v => v.Id == id, cancellationToken);

    public async Task<FileVersion?> GetLatestVersionAsync(Guid fileId, CancellationToken cancellationToken = default) =>
        WithLocation(await Versions.Where(v => v.FileId == fileId).OrderByDescending(v => v.VersionNumber).FirstOrDefaultAsync(cancellationToken));

    public Task<FileVersion?> GetVersionAsync(Guid fileId, int versionNumber, CancellationToken cancellationToken = default) =>
        GetByVersionNumberAsync(fileId, versionNumber, cancellationToken);

    public Task<List<FileVersion>> GetVersionsAsync(Guid fileId, CancellationToken cancellationToken = default) =>
        Versions.Where(v => v.FileId == fileId).OrderByDescending(v => v.VersionNumber).ToListAsync(cancellationToken);

    public async Task<List<FileVersion>> GetVersionHistoryAsync(Guid fileId, int? limit = null, CancellationToken cancellationToken = default)
    {
        var versions = await GetVersionsAsync(fileId, cancellationToken);
        // The limit applies in memory after every version is loaded, newest first. A negative
        // limit gives an empty list.
        return limit is { } n ? versions.Take(n).ToList() : versions;
    }

    /// <summary>
    /// Both ends are inclusive. If from is greater than to, the result is empty.
    /// </summary>
    public Task<List<FileVersion>> GetVersionRangeAsync(Guid fileId, int fromVersion, int toVersion, CancellationToken cancellationToken = default) =>
        Versions.Where(v => v.FileId == fileId && v.VersionNumber >= fromVersion && v.VersionNumber <= toVersion)
            .OrderBy(v => v.VersionNumber).ToListAsync(cancellationToken);

    /// <summary>One above the highest stored or not yet saved version.</summary>
    public async Task<int> GetNextVersionNumberAsync(Guid fileId, CancellationToken cancellationToken = default)
    {
        // The cast to int? makes Max over no rows give null instead of throwing.
        var stored = await _db.FileVersions.Where(v => v.FileId == fileId).MaxAsync(v => (int?)v.VersionNumber, cancellationToken) ?? 0;
        // Local holds versions added to this context but not saved, as CreateVersionAsync leaves
        // them. Stored max 3 with a pending 4 gives 5, so two versions made in one request never
        // share a number.
        var pending = _db.FileVersions.Local.Where(v => v.FileId == fileId).Select(v => v.VersionNumber).DefaultIfEmpty(0).Max();
        return Math.Max(stored, pending) + 1;
    }

    public async Task<FileVersion> CreateAsync(FileVersion fileVersion, CancellationToken cancellationToken = default)
    {
        // This saves at once, unlike versions made by FileVersioningService.
        await AddAsync(fileVersion, cancellationToken);
        return fileVersion;
    }

    public async Task UpdateAsync(FileVersion fileVersion, CancellationToken cancellationToken = default)
    {
        if (_db.Entry(fileVersion).State == EntityState.Detached)
            _db.FileVersions.Update(fileVersion);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // FindAsync checks tracked entities first. A missing id does nothing.
        if (await _db.FileVersions.FindAsync([id], cancellationToken) is { } version)
        {
            _db.FileVersions.Remove(version);
            await _db.SaveChangesAsync(cancellationToken);
        }
    }

    public Task<FileVersion?> GetByHashAsync(Guid fileId, string fileHash, CancellationToken cancellationToken = default)
    {
        // Hashes are compared case-insensitively. When several versions match, the newest wins.
        var hash = fileHash.ToLower();
        return Versions.Where(v => v.FileId == fileId && v.FileHash != null && v.FileHash.ToLower() == hash)
            .OrderByDescending(v => v.VersionNumber).FirstOrDefaultAsync(cancellationToken);
    }

    public async Task AddAsync(FileVersion fileVersion, CancellationToken cancellationToken = default)
    {
        _db.FileVersions.Add(fileVersion);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public Task<List<FileVersion>> GetByFileIdAsync(Guid fileId, CancellationToken cancellationToken = default) =>
        Versions.Where(v => v.FileId == fileId).ToListAsync(cancellationToken);

    public async Task<FileVersion?> GetByVersionNumberAsync(Guid fileId, int versionNumber, CancellationToken cancellationToken = default) =>
        WithLocation(await Versions.FirstOrDefaultAsync(v => v.FileId == fileId && v.VersionNumber == versionNumber, cancellationToken));

    private FileVersion? WithLocation(FileVersion? version)
    {
        // The location is added but not saved here; the caller's next SaveChanges persists it. It
        // stays in the tracked collection, so a second read in this context sees one location and
        // adds none.
        if (version is { Locations.Count: 0 } && !string.IsNullOrEmpty(version.NasPath))
        {
            // The location is marked available without checking storage.
            var location = new FileLocation { Id = Guid.NewGuid(), FileVersionId = version.Id, StorageType = _storage.StorageType, StoragePath = version.NasPath, IsAvailable = true };
            _db.FileLocations.Add(location);
            version.Locations.Add(location);
        }
        return version;
    }
}
