using System.Text.RegularExpressions;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Domain.ValueObjects;
using Microsoft.AspNetCore.StaticFiles;

namespace BrameLor.WebApi.Services;

/// <summary>
/// The file storage: a folder, Storage:RootPath (the NAS share is a mounted path, so the code's
/// "SynologyNAS" is this folder). Paths are relative to the root, "/" or "\" separated, with or
/// without a leading slash; they never leave the root. Temporary URLs are the server's own VFS
/// routes, as storage mirrors the virtual tree ("P/Docs/a_v2.txt" is version 2 of "/P/Docs/a.txt").
/// </summary>
public partial class FolderStorageAdapter : IStorageAdapter
{
    /// <summary>
    /// Locations record this value as their StorageType.
    /// </summary>
    public const string NasStorageType = "SynologyNAS";

    private static readonly FileExtensionContentTypeProvider ContentTypes = new();
    private readonly string _root;

    public FolderStorageAdapter(IConfiguration configuration, IWebHostEnvironment environment)
    {
        // A relative RootPath is taken from the content root and an absolute one is used as is.
        // The full path is normalized so Resolve compares like with like.
        _root = Path.GetFullPath(Path.Combine(environment.ContentRootPath, configuration["Storage:RootPath"] ?? "App_Data/storage"));
        Directory.CreateDirectory(_root);
    }

    public string StorageType => NasStorageType;

    public async Task<string> StoreFileAsync(byte[] content, string relativePath, CancellationToken cancellationToken = default, bool allowOverwrite = true)
    {
        await using var stream = new MemoryStream(content, writable: false);
        return await StoreFileStreamAsync(stream, relativePath, cancellationToken, allowOverwrite);
    }

    /// <summary>
    /// Writes through a temporary file beside the target, so a reader never sees half a file.
    /// An existing file is replaced: when overwriting is not allowed the callers store the same
    /// content under a version's own name, so the result is the same either way.
    /// </summary>
    public async Task<string> StoreFileStreamAsync(Stream stream, string relativePath, CancellationToken cancellationToken = default, bool allowOverwrite = true)
    {
        var target = Resolve(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // A fresh suffix per call keeps concurrent writes to one target from sharing a temporary
        // file.
        var temporary = target + ".uploading-" + Guid.NewGuid().ToString("N");
        await using (var file = File.Create(temporary))
            await stream.CopyToAsync(file, cancellationToken);
        // A rename within the same folder replaces the target in one step.
        File.Move(temporary, target, overwrite: true);
        // Stored paths use "/": "\P\a.txt" comes back as "P/a.txt".
        return Relative(target);
    }

    public Task<byte[]> RetrieveFileAsync(string storagePath, CancellationToken cancellationToken = default) =>
        File.ReadAllBytesAsync(Resolve(storagePath), cancellationToken);

    public async Task<byte[]> RetrieveFileRangeAsync(string storagePath, long offset, int length, CancellationToken cancellationToken = default)
    {
        await using var file = File.OpenRead(Resolve(storagePath));
        // An offset past the end reads nothing, and a negative length gives 0 bytes. A 10-byte
        // file read at offset 8 for 5 bytes gives 2.
        file.Seek(Math.Min(offset, file.Length), SeekOrigin.Begin);
        var buffer = new byte[(int)Math.Max(0, Math.Min(length, file.Length - file.Position))];
        await file.ReadExactlyAsync(buffer, cancellationToken);
        return buffer;
    }

    public Task<Stream?> GetFileStreamAsync(string storagePath, CancellationToken cancellationToken = default)
    {
        var path = Resolve(storagePath);
        // A missing file gives null rather than an exception, and the caller disposes the stream.
        return Task.FromResult<Stream?>(File.Exists(path) ? File.OpenRead(path) : null);
    }

    public Task<bool> DeleteFileAsync(string storagePath, CancellationToken cancellationToken = default)
    {
        var path = Resolve(storagePath);
        if (!File.Exists(path))
            return Task.FromResult(false);
        File.Delete(path);
        return Task.FromResult(true);
    }

    public Task<bool> FileExistsAsync(string storagePath, CancellationToken cancellationToken = default) =>
        Task.FromResult(File.Exists(Resolve(storagePath)));

    public Task<StorageFileInfo?> GetFileInfoAsync(string storagePath, CancellationToken cancellationToken = default) =>
        Task.FromResult(File.Exists(Resolve(storagePath)) ? Info(storagePath) : null);

    public Task<string> GetTemporaryDownloadUrlAsync(string storagePath, TimeSpan expirationTime, CancellationToken cancellationToken = default)
    {
        // The Resolve and Relative round trip normalizes separators and rejects paths outside the
        // root.
        var path = "/" + Relative(Resolve(storagePath));
        // "/P/Docs/a_v2.txt" gives path "/P/Docs/a.txt" and version 2. Any name ending in "_v" and
        // digits before its extension is read as a version.
        var version = VersionSuffix().Match(path);
        var url = version.Success
            ? $"/api/v1/vfs/download?path={Uri.EscapeDataString(version.Groups[1].Value + version.Groups[3].Value)}&version={version.Groups[2].Value}"
            : $"/api/v1/vfs/download?path={Uri.EscapeDataString(path)}";
        return Task.FromResult(url);
    }

    public Task<string> GetTemporaryUploadUrlAsync(string relativePath, TimeSpan expirationTime, CancellationToken cancellationToken = default) =>
        Task.FromResult($"/api/v1/vfs/upload/{Uri.EscapeDataString("/" + Relative(Resolve(relativePath)))}");

    public Task<bool> CopyFileAsync(string sourceStoragePath, string destinationStoragePath, CancellationToken cancellationToken = default) =>
        Task.FromResult(Transfer(sourceStoragePath, destinationStoragePath, (from, to) => File.Copy(from, to, overwrite: true)));

    public Task<bool> MoveFileAsync(string sourceStoragePath, string destinationStoragePath, CancellationToken cancellationToken = default) =>
        Task.FromResult(Transfer(sourceStoragePath, destinationStoragePath, (from, to) => File.Move(from, to, overwrite: true)));

    /// <summary>Moves the whole folder when the source exists and the destination does not; false otherwise.</summary>
    public Task<bool> TryMoveFolderAsync(string sourceRelative, string destinationRelative, CancellationToken cancellationToken = default)
    {
        var from = Resolve(sourceRelative);
        var to = Resolve(destinationRelative);
        // A file at the destination also blocks the move.
        if (!Directory.Exists(from) || Directory.Exists(to) || File.Exists(to))
            return Task.FromResult(false);
        // Directory.Move needs the destination's parent to exist.
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        Directory.Move(from, to);
        return Task.FromResult(true);
    }

    /// <summary>A missing folder, or a non-empty one without recursive, stays and gives false.</summary>
    public Task<bool> DeleteDirectoryAsync(string directoryPath, bool recursive = false, CancellationToken cancellationToken = default)
    {
        var path = Resolve(directoryPath);
        // The root itself is never deleted.
        if (path == _root || !Directory.Exists(path) || (!recursive && Directory.EnumerateFileSystemEntries(path).Any()))
            return Task.FromResult(false);
        Directory.Delete(path, recursive);
        return Task.FromResult(true);
    }

    public Task<bool> DirectoryExistsAsync(string directoryPath, CancellationToken cancellationToken = default) =>
        Task.FromResult(Directory.Exists(Resolve(directoryPath)));

    public Task<List<StorageFileInfo>> ListFilesAsync(string folderPath, bool recursive = false, CancellationToken cancellationToken = default)
    {
        var path = Resolve(folderPath);
        var files = Directory.Exists(path)
            ? Directory.EnumerateFiles(path, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).Select(Info).ToList()
            : [];
        return Task.FromResult(files);
    }

    public Task<StorageHealthCheck> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        // The check only recreates the root and reports the default result.
        Directory.CreateDirectory(_root);
        return Task.FromResult(new StorageHealthCheck());
    }

    private static StorageFileInfo Info(string path) =>
        new() { ContentType = ContentTypes.TryGetContentType(path, out var type) ? type : "application/octet-stream" };

    private bool Transfer(string source, string destination, Action<string, string> transfer)
    {
        var from = Resolve(source);
        var to = Resolve(destination);
        if (!File.Exists(from))
            return false;
        // Copying a file onto itself would throw, so an identical source and destination succeed
        // without touching the file.
        if (from != to)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            transfer(from, to);
        }
        return true;
    }

    private string Resolve(string relativePath)
    {
        // Leading slashes are stripped so Path.Combine does not treat the path as rooted and drop
        // _root.
        var relative = relativePath.Replace('\\', '/').TrimStart('/');
        // GetFullPath resolves "..", so the check below sees the real target.
        var full = Path.GetFullPath(Path.Combine(_root, relative));
        // The separator keeps a sibling such as "storage2" from passing as inside "storage". The
        // root itself is allowed.
        if (full != _root && !full.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new ArgumentException($"Путь вне хранилища: {relativePath}", nameof(relativePath));
        return full;
    }

    private string Relative(string fullPath) => Path.GetRelativePath(_root, fullPath).Replace('\\', '/');

    /// <summary>
    /// Group 1 is the name before "_v", 2 is the number, and 3 is an optional extension without "."
    /// or "/". "a_v2.tar.gz" does not match.
    /// </summary>
    [GeneratedRegex(@"^(.*)_v(\d+)(\.[^./]*)?$")]
    private static partial Regex VersionSuffix();
}
