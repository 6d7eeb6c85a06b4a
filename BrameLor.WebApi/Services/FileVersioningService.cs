using System.Security.Cryptography;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Application.VFS.Common.Utilities;
using BrameLor.Domain.Entities;
using BrameLor.Shared;
using BrameLor.WebApi.Data;
using Microsoft.EntityFrameworkCore;
using Octodiff.Core;
using Octodiff.Diagnostics;
using FileEntity = BrameLor.Domain.Entities.File;

namespace BrameLor.WebApi.Services;

/// <summary>
/// Versions stored whole, each at its own storage path beside the file's others (VFSPathGenerator);
/// patches are Octodiff deltas against a version's content, the format the client builds. A new
/// version is added to the request's DbContext, tracked and not yet saved: the caller finishes it
/// and saves. Of the user handed in only the id is used.
/// </summary>
public class FileVersioningService : IFileVersioningService
{
    private readonly ApplicationDbContext _db;
    private readonly IStorageAdapter _storage;
    private readonly IFileVersionRepository _versions;

    public FileVersioningService(ApplicationDbContext db, IStorageAdapter storage, IFileVersionRepository versions)
    {
        _db = db;
        _storage = storage;
        _versions = versions;
    }

    public async Task<FileVersion> CreateVersionAsync(FileEntity file, byte[] content, User user, CancellationToken cancellationToken = default)
    {
        // The number also counts versions pending in this context, so two versions per request get
        // distinct numbers.
        var number = await _versions.GetNextVersionNumberAsync(file.Id, cancellationToken);
        // A query is made only when the project was not loaded with the file.
        var projectName = file.Project?.Name
            ?? await _db.Projects.Where(p => p.Id == file.ProjectId).Select(p => p.Name).FirstOrDefaultAsync(cancellationToken);
        var path = VFSPathGenerator.GenerateVersionPath(file.Path, projectName, number);
        // Content is written before the entity exists, so a failed write adds no version.
        await _storage.StoreFileAsync(content, path, cancellationToken, allowOverwrite: false);

        var version = new FileVersion
        {
            Id = Guid.NewGuid(),
            FileId = file.Id,
            VersionNumber = number,
            FileSize = content.Length,
            FileHash = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant(),
            CreatedAt = DateTime.UtcNow,
            CreatedById = user.Id,
            NasPath = path
        };
        // The location is recorded here, so reads do not have to add it later.
        version.Locations.Add(new FileLocation { Id = Guid.NewGuid(), FileVersionId = version.Id, StorageType = _storage.StorageType, StoragePath = path, IsAvailable = true });
        _db.FileVersions.Add(version);
        return version;
    }

    public async Task<bool> CanApplyPatchAsync(FileVersion baseVersion, byte[] patchData, CancellationToken cancellationToken = default)
    {
        // The whole patch is applied in memory and the result discarded. Only data and I/O errors
        // give false; anything else propagates. An empty patch gives true.
        try
        {
            Apply(await GetVersionContentAsync(baseVersion, cancellationToken), patchData);
            return true;
        }
        catch (Exception e) when (e is InvalidDataException or EndOfStreamException or IOException)
        {
            return false;
        }
    }

    /// <summary>An empty patch leaves the content as it was.</summary>
    public async Task<FileVersion> ApplyPatchAsync(FileVersion baseVersion, byte[] patchData, User user, CancellationToken cancellationToken = default)
    {
        var content = Apply(await GetVersionContentAsync(baseVersion, cancellationToken), patchData);
        // The file is loaded with its project so the version path gets the project name without
        // another query.
        var file = await _db.Files.Include(f => f.Project).FirstAsync(f => f.Id == baseVersion.FileId, cancellationToken);
        var version = await CreateVersionAsync(file, content, user, cancellationToken);
        // The description is set on the tracked entity and is saved with the caller's save.
        version.ChangeDescription = $"Патч к версии {baseVersion.VersionNumber}";
        return version;
    }

    public async Task<byte[]> CreatePatchAsync(FileVersion oldVersion, byte[] newContent, CancellationToken cancellationToken = default)
    {
        using var signature = new MemoryStream();
        // First a signature of the old content, then a delta of the new content against it. This
        // is the binary form Apply reads back.
        using (var basis = new MemoryStream(await GetVersionContentAsync(oldVersion, cancellationToken)))
            new SignatureBuilder().Build(basis, new SignatureWriter(signature));
        // The signature must be rewound before it is read.
        signature.Position = 0;
        using var delta = new MemoryStream();
        new DeltaBuilder().BuildDelta(new MemoryStream(newContent), new SignatureReader(signature, new NullProgressReporter()),
            new AggregateCopyOperationsDecorator(new BinaryDeltaWriter(delta)));
        return delta.ToArray();
    }

    public Task<List<FileVersion>> GetVersionsAsync(Guid fileId, CancellationToken cancellationToken = default) =>
        _versions.GetVersionsAsync(fileId, cancellationToken);

    public Task<FileVersion?> GetVersionAsync(Guid fileId, int versionNumber, CancellationToken cancellationToken = default) =>
        _versions.GetByVersionNumberAsync(fileId, versionNumber, cancellationToken);

    public async Task<byte[]> GetVersionContentAsync(FileVersion version, CancellationToken cancellationToken = default) =>
        version.FileSize == 0 ? [] : await _storage.RetrieveFileAsync(version.NasPath, cancellationToken);

    public async Task<FileVersion> RollbackToVersionAsync(Guid fileId, int targetVersionNumber, User user, CancellationToken cancellationToken = default)
    {
        // Rollback keeps the history and adds a new version with the old content: at latest 5,
        // rolling back to 2 makes version 6. Unlike patching, it saves here.
        var target = await _versions.GetByVersionNumberAsync(fileId, targetVersionNumber, cancellationToken)
                     ?? throw new FileNotFoundException($"Версия {targetVersionNumber} не найдена");
        var file = await _db.Files.Include(f => f.Project).FirstAsync(f => f.Id == fileId, cancellationToken);
        var version = await CreateVersionAsync(file, await GetVersionContentAsync(target, cancellationToken), user, cancellationToken);
        version.ChangeDescription = $"Откат к версии {targetVersionNumber}";
        await _db.SaveChangesAsync(cancellationToken);
        return version;
    }

    /// <summary>Keeps the newest versions the policy names (and, if it says so, every major one).</summary>
    public async Task<int> CleanupOldVersionsAsync(Guid fileId, VersionRetentionPolicy retentionPolicy, CancellationToken cancellationToken = default)
    {
        var old = (await _versions.GetVersionsAsync(fileId, cancellationToken))
            .Skip(Math.Max(1, retentionPolicy.KeepLastVersions))
            .Where(v => !(retentionPolicy.KeepMajorVersions && v.IsMajorVersion))
            .ToList();
        // A missing stored file only makes DeleteFileAsync return false, so cleanup goes on.
        foreach (var version in old)
            await _storage.DeleteFileAsync(version.NasPath, cancellationToken);
        _db.FileVersions.RemoveRange(old);
        await _db.SaveChangesAsync(cancellationToken);
        return old.Count;
    }

    public async Task<VersionDiff> CompareVersionsAsync(Guid oldVersionId, Guid newVersionId, CancellationToken cancellationToken = default)
    {
        // Only metadata is compared: hashes decide ContentChanged, and content is never read.
        var older = await _versions.GetByIdAsync(oldVersionId, cancellationToken) ?? throw new FileNotFoundException($"Версия {oldVersionId} не найдена");
        var newer = await _versions.GetByIdAsync(newVersionId, cancellationToken) ?? throw new FileNotFoundException($"Версия {newVersionId} не найдена");
        return new VersionDiff
        {
            OldVersionNumber = older.VersionNumber,
            NewVersionNumber = newer.VersionNumber,
            SizeDifference = newer.FileSize - older.FileSize,
            ContentChanged = !string.Equals(older.FileHash, newer.FileHash, StringComparison.OrdinalIgnoreCase)
        };
    }

    private static byte[] Apply(byte[] basis, byte[] patch)
    {
        // An empty patch returns the basis array itself.
        if (patch.Length == 0)
            return basis;
        using var output = new MemoryStream();
        new DeltaApplier().Apply(new MemoryStream(basis), new BinaryDeltaReader(new MemoryStream(patch), new NullProgressReporter()), output);
        return output.ToArray();
    }
}
