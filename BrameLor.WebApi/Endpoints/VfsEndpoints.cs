using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.VFS.Commands.CreateFile;
using BrameLor.Application.VFS.Commands.DeleteFile;
using BrameLor.Application.VFS.Commands.GetFileUploadUrl;
using BrameLor.Application.VFS.Commands.LockFile;
using BrameLor.Application.VFS.Commands.MoveFile;
using BrameLor.Application.VFS.Commands.UnlockAllLocksForUser;
using BrameLor.Application.VFS.Commands.UnlockFile;
using BrameLor.Application.VFS.Commands.UploadFilePatch;
using BrameLor.Application.VFS.Commands.WriteFile;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Application.VFS.Queries;
using BrameLor.Application.VFS.Queries.DownloadDelta;
using BrameLor.Application.VFS.Queries.GetFileDownloadUrl;
using BrameLor.Application.VFS.Queries.GetFileLocation;
using BrameLor.Application.VFS.Queries.GetFileMetadata;
using BrameLor.Application.VFS.Queries.GetFileTree;
using BrameLor.Application.VFS.Queries.GetVfsEventsSince;
using BrameLor.Application.VFS.Queries.ReadFile;
using BrameLor.Application.VFS.Queries.SearchFiles;
using BrameLor.Domain.Entities;
using MediatR;

namespace BrameLor.WebApi.Endpoints;

/// <summary>
/// The virtual file system under api/v1/vfs, as the client's drive calls it: the tree, metadata,
/// content and deltas, writes and patches (multipart), create, move, delete, locks and per-file
/// rights; and the upload/download links, the proxy upload they point at, events and search.
/// A file or folder is answered in one shape (<see cref="VfsItem"/>).
/// </summary>
public static class VfsEndpoints
{
    /// <summary>
    /// In these requests, absent strings are replaced by empty strings or defaults in the routes
    /// below.
    /// </summary>
    public record CreateRequest(string? VirtualPath, FileAttributes Attributes, bool IsDirectory, Guid? ProjectId);
    public record MoveRequest(string? SourcePath, string? DestinationPath, bool ReplaceExisting, string? MoveReason, bool ForceMove);
    public record LockRequest(string? Path, string? MachineName);
    public record UnlockRequest(string? Path);
    public record UnlockAllRequest(string? MachineName);
    public record HeartbeatRequest(Guid LockId);
    public record PermissionRequest(Guid FileId, long? TargetUserId, int? TargetRoleId, string? PermissionType, string? Comment, DateTime? ExpiresAt);
    public record UploadUrlRequest(string? Path, Guid ProjectId, long? ExpectedSizeBytes, string? MimeType, bool OverwriteExisting);

    /// <summary>A file or folder as the drive reads it.</summary>
    public record VfsItem(Guid Id, string Name, string Path, long Size, DateTime CreatedAt, DateTime LastModifiedAt,
        FileAttributes Attributes, bool IsDirectory, bool IsLocked = false, string? LockedBy = null, int CurrentVersion = 0,
        string? MimeType = null, int? SubfoldersCount = null, int? FilesCount = null, Guid? ProjectId = null)
    {
        /// <summary>
        /// Folders always have an empty extension. For a file it is taken from the name including
        /// the dot, e.g. ".txt".
        /// </summary>
        public string Extension => IsDirectory ? string.Empty : System.IO.Path.GetExtension(Name);
        /// <summary>
        /// The server always reports false.
        /// </summary>
        public bool IsCached => false;
        /// <summary>
        /// Extras left null are omitted from the JSON, so tree items stay small while meta carries
        /// all of them.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Hash { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? CreatedBy { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ProjectName { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public object? Lock { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public object? Permissions { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public object? Versions { get; init; }
    }

    public static IEndpointRouteBuilder MapVfsEndpoints(this IEndpointRouteBuilder app)
    {
        // The error filter wraps every route in this group, so handler exceptions reach the client
        // by the status codes described on MapVfsErrors.
        var vfs = app.MapGroup("api/v1/vfs").RequireAuthorization().AddEndpointFilter(MapVfsErrors);

        vfs.MapGet("tree", async (string? path, Guid? projectId, ISender sender, CancellationToken ct) =>
        {
            // A missing path lists the root "/".
            var tree = await sender.Send(new GetFileTreeQuery { Path = path ?? "/", ProjectId = projectId }, ct);
            return Results.Ok(new
            {
                path = tree.Path,
                folders = tree.Folders.Select(f => new VfsItem(f.Id, f.Name, f.Path, 0, f.CreatedAt, f.CreatedAt, FileAttributes.Directory, true,
                    SubfoldersCount: f.SubfoldersCount, FilesCount: f.FilesCount, ProjectId: f.ProjectId)),
                files = tree.Files.Select(f => new VfsItem(f.Id, f.Name, f.Path, f.Size, f.CreatedAt, f.LastModifiedAt, FileAttributes.Normal, false,
                    f.IsLocked, f.LockedBy, f.CurrentVersion, f.MimeType) { Hash = f.FileHash })
            });
        });

        vfs.MapGet("meta", async (string path, ISender sender, CancellationToken ct) =>
        {
            var meta = await sender.Send(new GetFileMetadataQuery { Path = path }, ct);
            return Results.Ok(new VfsItem(meta.Id, meta.Name, meta.Path, meta.Size, meta.CreatedAt, meta.LastModifiedAt, meta.Attributes, meta.IsDirectory,
                meta.Lock is { IsExpired: false }, meta.Lock is { IsExpired: false } ? meta.Lock.UserName : null,
                meta.Versions.Select(v => v.VersionNumber).DefaultIfEmpty(0).Max(), meta.MimeType, ProjectId: meta.ProjectId)
            {
                // These extras appear only here, not in the tree.
                Hash = meta.Hash, CreatedBy = meta.CreatedBy, ProjectName = meta.ProjectName, Lock = meta.Lock, Permissions = meta.Permissions, Versions = meta.Versions
            });
        });

        vfs.MapGet("download", async (string path, long? offset, long? length, int? version, ISender sender, CancellationToken ct) =>
        {
            // A missing offset reads from the start.
            var read = await sender.Send(new ReadFileQuery { VirtualPath = path, Version = version, Offset = offset ?? 0, Length = length, IncludeMetadata = false }, ct);
            return Results.Bytes(read.Data, "application/octet-stream");
        });

        // The client names its stale copy by hash; the delta is built against the version of that hash.
        vfs.MapGet("download-delta", async (string path, string? clientHash, int? clientVersion, HttpResponse response,
            IFileRepository files, IFileVersionRepository versions, ISender sender, CancellationToken ct) =>
        {
            // A hash is looked up only when no clientVersion was given, so an explicit version
            // wins. An unknown file or hash leaves the version null.
            if (clientVersion == null && !string.IsNullOrEmpty(clientHash) && await files.GetByPathAsync(path, ct) is { } file)
                clientVersion = (await versions.GetByHashAsync(file.Id, clientHash, ct))?.VersionNumber;
            var delta = await sender.Send(new DownloadDeltaQuery { VirtualPath = path, ClientHash = clientHash ?? string.Empty, ClientVersion = clientVersion }, ct);
            // 304 has no body. The client's copy is current.
            if (delta.NotModified)
                return Results.StatusCode(StatusCodes.Status304NotModified);
            if (delta.IsDelta)
                response.Headers["X-Delta"] = "true";
            return Results.Bytes(delta.Data, "application/octet-stream");
        });

        vfs.MapPost("create", async (CreateRequest request, ISender sender, CancellationToken ct) =>
        {
            var created = await sender.Send(new CreateFileCommand
            {
                VirtualPath = request.VirtualPath ?? string.Empty, Attributes = request.Attributes, IsDirectory = request.IsDirectory, ProjectId = request.ProjectId
            }, ct);
            // Example: a file created with attributes 0 is reported as Normal, and a directory is
            // always Directory.
            var attributes = created.IsDirectory ? FileAttributes.Directory : created.Attributes == 0 ? FileAttributes.Normal : created.Attributes;
            return Results.Ok(new VfsItem(created.FileId, created.Name, created.VirtualPath, created.Size, created.CreationTime, created.LastWriteTime,
                attributes, created.IsDirectory, created.IsLocked, CurrentVersion: created.Version ?? 0, ProjectId: created.ProjectId));
        });

        vfs.MapDelete("delete", async (string path, bool? recursive, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new DeleteFileCommand { VirtualPath = path, Recursive = recursive ?? false }, ct)));

        vfs.MapPost("move", async (MoveRequest request, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new MoveFileCommand
            {
                SourcePath = request.SourcePath ?? string.Empty, DestinationPath = request.DestinationPath ?? string.Empty,
                ReplaceExisting = request.ReplaceExisting, MoveReason = request.MoveReason, ForceMove = request.ForceMove
            }, ct)));

        // Multipart: virtualPath, offset, expectedHash (the whole file's, at offset 0), file.
        vfs.MapPost("upload-stream", async (HttpRequest http, ISender sender, CancellationToken ct) =>
        {
            var watch = Stopwatch.StartNew();
            var form = await ReadFormAsync(http, ct);
            var data = await ReadAllAsync(form.Files.GetFile("file") ?? throw new BadHttpRequestException("Нет файла (file)."), ct);
            var written = await sender.Send(new WriteFileCommand
            {
                VirtualPath = Required(form, "virtualPath"),
                Data = data,
                Offset = long.TryParse(form["offset"], out var offset) ? offset : 0,
                ExpectedHash = EmptyAsNull(form["expectedHash"]),
                ChangeDescription = EmptyAsNull(form["changeDescription"])
            }, ct);
            return Results.Ok(Uploaded(true, written.FileId, written.Message, written.BytesWritten, written.NewFileHash, written.NewVersionNumber, written.NewFileSize, watch));
        });

        // Multipart: path, baseVersion, patchFile (an Octodiff delta against that version), changeDescription.
        vfs.MapPost("upload-patch-stream", async (HttpRequest http, ISender sender, CancellationToken ct) =>
        {
            var watch = Stopwatch.StartNew();
            var form = await ReadFormAsync(http, ct);
            var patch = await ReadAllAsync(form.Files.GetFile("patchFile") ?? throw new BadHttpRequestException("Нет патча (patchFile)."), ct);
            var applied = await sender.Send(new UploadFilePatchCommand
            {
                Path = Required(form, "path"),
                BaseVersion = int.TryParse(form["baseVersion"], out var baseVersion) ? baseVersion : 0,
                PatchData = patch,
                PatchHash = form["patchHash"].ToString(),
                ExpectedResultHash = form["expectedResultHash"].ToString(),
                ChangeDescription = EmptyAsNull(form["changeDescription"])
            }, ct);
            // The new file size is reported as bytesWritten, so the upload speed is computed from
            // the resulting size, not the patch size.
            return Results.Ok(Uploaded(applied.Success, applied.FileId, applied.Message, applied.NewFileSize, applied.NewFileHash, applied.NewVersionNumber, applied.NewFileSize, watch));
        });

        // The link GetFileUploadUrl hands out: the request body is the file's whole new content.
        vfs.MapMethods("upload/{**path}", [HttpMethods.Put, HttpMethods.Post], async (string path, HttpRequest http, ISender sender, CancellationToken ct) =>
        {
            var watch = Stopwatch.StartNew();
            using var body = new MemoryStream();
            // The whole body is buffered in memory before the write.
            await http.Body.CopyToAsync(body, ct);
            var data = body.ToArray();
            var written = await sender.Send(new WriteFileCommand
            {
                VirtualPath = Uri.UnescapeDataString(path), Data = data, ExpectedHash = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant()
            }, ct);
            return Results.Ok(Uploaded(true, written.FileId, written.Message, written.BytesWritten, written.NewFileHash, written.NewVersionNumber, written.NewFileSize, watch));
        });

        vfs.MapPost("upload-url", async (UploadUrlRequest request, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetFileUploadUrlCommand
            {
                Path = request.Path ?? string.Empty, ProjectId = request.ProjectId, ExpectedSizeBytes = request.ExpectedSizeBytes,
                MimeType = request.MimeType, OverwriteExisting = request.OverwriteExisting
            }, ct)));

        vfs.MapGet("download-url", async (string path, int? version, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetFileDownloadUrlQuery { Path = path, Version = version }, ct)));

        vfs.MapGet("files/{fileId:guid}/location", async (Guid fileId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetFileLocationQuery(fileId), ct)));

        vfs.MapGet("files/by-name", async (string name, Guid projectId, bool? hasExtension, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetProjectFileByNameQuery(name, projectId, hasExtension ?? true), ct)));

        vfs.MapGet("events", async (DateTimeOffset since, int? maxEvents, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetVfsEventsSinceQuery { Since = since.UtcDateTime, MaxEvents = maxEvents ?? 1000 }, ct)));

        vfs.MapGet("search", async (string query, Guid? projectId, string? extensions, int? from, int? size, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new SearchFilesQuery(query, projectId,
                extensions?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), from ?? 0, size ?? 20), ct)));

        // Locks
        // The client names no timeout and sends a heartbeat every 5 minutes: a lock lasts Vfs:LockTimeoutSeconds.
        vfs.MapPost("lock", async (LockRequest request, IConfiguration configuration, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new LockFileCommand
            {
                Path = request.Path ?? string.Empty, MachineName = request.MachineName, TimeoutSeconds = configuration.GetValue("Vfs:LockTimeoutSeconds", 900)
            }, ct)));

        // A file that is not locked answers 400, which the client takes as already unlocked.
        vfs.MapPost("unlock", async (UnlockRequest request, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new UnlockFileCommand { Path = request.Path ?? string.Empty }, ct)));

        // The body is optional. Without one, MachineName is null.
        vfs.MapPost("unlock-all", async (UnlockAllRequest? request, ICurrentUserService user, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new UnlockAllLocksForUserCommand { UserId = UserId(user), MachineName = request?.MachineName }, ct)));

        // 404 tells the client its lock is gone: released, taken over or cleaned up after expiring.
        vfs.MapPost("lock-heartbeat", async (HeartbeatRequest request, ICurrentUserService user, IFileLockRepository locks, CancellationToken ct) =>
        {
            // A lock held by another user answers 404, the same as one that does not exist, so its
            // owner is not revealed.
            if (await locks.GetByIdAsync(request.LockId, ct) is not { } fileLock || fileLock.UserId != UserId(user))
                throw new NotFoundException($"Блокировка {request.LockId} не найдена");
            await locks.UpdateHeartbeatAsync(fileLock.Id, ct);
            return Results.Ok(new { lockId = fileLock.Id, expiresAt = fileLock.LastHeartbeatAt.AddMinutes(fileLock.TimeoutMinutes) });
        });

        // 404 = not locked.
        vfs.MapGet("lock-info", async (string path, ICurrentUserService user, IFileRepository files, IFileLockRepository locks,
            IFilePermissionService permissions, CancellationToken ct) =>
        {
            var file = await files.GetByPathAsync(path, ct) ?? throw new NotFoundException($"Файл не найден: {path}");
            // A missing file answers 404 before rights are checked. Only a reader learns whether
            // the file is locked.
            await RequireAsync(permissions, user, file.Id, FilePermissionType.Read, ct);
            var fileLock = await locks.GetActiveByFileIdAsync(file.Id, ct) ?? throw new NotFoundException("Файл не заблокирован");
            return Results.Ok(new
            {
                lockId = fileLock.Id, virtualPath = file.Path, lockedByUser = fileLock.User?.FullName ?? string.Empty, userId = fileLock.UserId,
                machineName = fileLock.MachineName, lockedAt = fileLock.LockedAt, expiresAt = fileLock.LastHeartbeatAt.AddMinutes(fileLock.TimeoutMinutes)
            });
        });

        // Rights on one file: listed to whoever may read it, granted and revoked by whoever has full access.
        vfs.MapGet("permissions/{fileId:guid}", async (Guid fileId, ICurrentUserService user, IFilePermissionService permissions, CancellationToken ct) =>
        {
            await RequireAsync(permissions, user, fileId, FilePermissionType.Read, ct);
            return Results.Ok((await permissions.GetFilePermissionsAsync(fileId, ct)).Select(Describe));
        });

        vfs.MapPost("permissions/grant", async (PermissionRequest request, ICurrentUserService user, IFilePermissionService permissions, CancellationToken ct) =>
        {
            // An unknown type answers 400 before any rights check.
            var type = ParsePermission(request.PermissionType) ?? throw new BadHttpRequestException($"Неизвестное разрешение: '{request.PermissionType}'.");
            var userId = await RequireGrantAsync(permissions, user, request.FileId, type, ct);
            // When both targetUserId and targetRoleId are given, the user is used.
            var granted = request.TargetUserId is { } targetUser
                ? await permissions.GrantUserPermissionAsync(userId, targetUser, request.FileId, type, request.ExpiresAt, request.Comment, ct)
                : request.TargetRoleId is { } role
                    ? await permissions.GrantRolePermissionAsync(userId, role, request.FileId, type, request.ExpiresAt, request.Comment, ct)
                    : throw new BadHttpRequestException("Укажите пользователя (targetUserId) или роль (targetRoleId).");
            return Results.Ok(Describe(granted));
        });

        // No permissionType revokes every right of that user or role on the file.
        vfs.MapPost("permissions/revoke", async (PermissionRequest request, ICurrentUserService user, IFilePermissionService permissions, CancellationToken ct) =>
        {
            FilePermissionType? type = string.IsNullOrEmpty(request.PermissionType) ? null
                : ParsePermission(request.PermissionType) ?? throw new BadHttpRequestException($"Неизвестное разрешение: '{request.PermissionType}'.");
            // Revoking every right requires the right to manage FullAccess.
            var userId = await RequireGrantAsync(permissions, user, request.FileId, type ?? FilePermissionType.FullAccess, ct);
            var revoked = request.TargetUserId is { } targetUser
                ? await permissions.RevokeUserPermissionAsync(userId, targetUser, request.FileId, type, ct)
                : request.TargetRoleId is { } role
                    ? await permissions.RevokeRolePermissionAsync(userId, role, request.FileId, type, ct)
                    : throw new BadHttpRequestException("Укажите пользователя (targetUserId) или роль (targetRoleId).");
            return Results.Ok(new { revoked });
        });

        return app;
    }

    /// <summary>
    /// The VFS handlers refuse with the framework's exceptions; the drive reads them by status: a
    /// missing file or folder 404, a refusal to the signed-in user 403 (a 401 would end the client's
    /// session), a bad argument 400, and the Application's InvalidOperationException (already
    /// exists, locked by another, not empty, ...) 409.
    /// </summary>
    private static async ValueTask<object?> MapVfsErrors(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        try
        {
            // Catch order matters only for these types. Any other exception, and any
            // InvalidOperationException from outside the Application assembly, passes through
            // unchanged.
            return await next(context);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            throw new NotFoundException(e.Message, e);
        }
        catch (UnauthorizedAccessException e)
        {
            // This also catches the UnauthorizedAccessException from UserId() when no user is
            // signed in, so that case answers 403 too.
            throw new ForbiddenAccessException(e.Message, e);
        }
        catch (ArgumentException e)
        {
            // Subclasses such as ArgumentNullException and ArgumentOutOfRangeException also become
            // 400.
            throw new BadHttpRequestException(e.Message, e);
        }
        catch (InvalidOperationException e) when (e.TargetSite?.DeclaringType?.Assembly == typeof(ConflictException).Assembly)
        {
            throw new ConflictException(e.Message);
        }
    }

    /// <summary>Read, Write, Delete, FullAccess (or their numbers), and the client's View, Edit, Manage.</summary>
    private static FilePermissionType? ParsePermission(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "view" => FilePermissionType.Read,
        "edit" => FilePermissionType.Write,
        "manage" => FilePermissionType.FullAccess,
        _ => Enum.TryParse<FilePermissionType>(value, true, out var type) && Enum.IsDefined(type) ? type : null
    };

    /// <summary>
    /// Any type other than Read, Write or Delete is labelled FullAccess. isActive treats ExpiresAt
    /// as UTC.
    /// </summary>
    private static object Describe(FilePermission p) => new
    {
        id = p.Id, fileId = p.FileId, userId = p.UserId, roleId = p.RoleId,
        userName = p.User?.FullName ?? string.Empty, roleName = p.Role?.Name ?? string.Empty,
        permissionType = p.PermissionType switch
        {
            FilePermissionType.Read => "Read", FilePermissionType.Write => "Write", FilePermissionType.Delete => "Delete", _ => "FullAccess"
        },
        grantedAt = p.GrantedAt, expiresAt = p.ExpiresAt, isActive = p.ExpiresAt == null || p.ExpiresAt > DateTime.UtcNow, comment = p.Comment
    };

    private static object Uploaded(bool success, Guid fileId, string? message, long bytesWritten, string fileHash, int newVersionNumber, long newFileSize, Stopwatch watch) => new
    {
        success, message, fileId, bytesWritten, fileHash, newVersionNumber, newFileSize,
        uploadSpeedBytesPerSecond = bytesWritten * 1000.0 / Math.Max(1, watch.ElapsedMilliseconds),
        uploadDurationMs = watch.ElapsedMilliseconds
    };

    /// <summary>
    /// UnauthorizedAccessException is used here so that the error filter answers 403, not 401.
    /// </summary>
    private static long UserId(ICurrentUserService user) => user.UserId ?? throw new UnauthorizedAccessException("Пользователь не авторизован");

    private static async Task RequireAsync(IFilePermissionService permissions, ICurrentUserService user, Guid fileId, FilePermissionType type, CancellationToken ct)
    {
        if (!(await permissions.CheckPermissionAsync(UserId(user), fileId, type, ct)).IsAllowed)
            throw new ForbiddenAccessException("Нет доступа к файлу");
    }

    private static async Task<long> RequireGrantAsync(IFilePermissionService permissions, ICurrentUserService user, Guid fileId, FilePermissionType type, CancellationToken ct)
    {
        var userId = UserId(user);
        if (!await permissions.CanGrantPermissionAsync(userId, fileId, type, ct))
            throw new ForbiddenAccessException("Недостаточно прав для управления разрешениями файла");
        return userId;
    }

    private static async Task<IFormCollection> ReadFormAsync(HttpRequest http, CancellationToken ct) =>
        http.HasFormContentType ? await http.ReadFormAsync(ct) : throw new BadHttpRequestException("Ожидается multipart/form-data.");

    /// <summary>
    /// A field that is present but empty counts as missing and answers 400.
    /// </summary>
    private static string Required(IFormCollection form, string name) =>
        EmptyAsNull(form[name]) ?? throw new BadHttpRequestException($"Нет поля {name}.");

    private static string? EmptyAsNull(string? value) => string.IsNullOrEmpty(value) ? null : value;

    private static async Task<byte[]> ReadAllAsync(IFormFile file, CancellationToken ct)
    {
        // The buffer is sized to the file's length up front so it does not regrow while copying.
        using var buffer = new MemoryStream((int)file.Length);
        await file.CopyToAsync(buffer, ct);
        return buffer.ToArray();
    }
}
