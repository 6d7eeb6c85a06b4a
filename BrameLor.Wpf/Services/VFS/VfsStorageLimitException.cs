using System;
using System.IO;
using System.Net;
using System.Net.Http;

namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Storage volume overflow controlled by the server (413/507) returned to the VFS upload
/// (<see cref="BrameLor.Wpf.Services.VFS.VfsWriteBehindUploader"/>): do not retry the file;
/// to the data layer this is <see cref="IOException"/>, and the user sees a clear message about the reason (see
/// <see cref="Kind"/>) and not «conflict synchronization».
/// </summary>
public sealed class VfsStorageLimitException : IOException
{
    /// <summary>NTSTATUS the VFS layer sees: the file is larger than the allowed size.</summary>
    public const int StatusFileTooLarge = unchecked((int)0xC0000904);

    /// <summary>NTSTATUS the VFS layer sees: no disk space.</summary>
    public const int StatusDiskFull = unchecked((int)0xC000007F);

    /// <summary>
    /// 413 maps to FileTooLarge and 507 to DiskFull in FromHttp.
    /// </summary>
    private const int StatusPayloadTooLarge = 413;

    private const int StatusInsufficientStorage = 507;

    public VfsStorageLimitKind Kind { get; }

    public int HttpStatus { get; }

    public VfsStorageLimitException(VfsStorageLimitKind kind, int httpStatus, string message)
        : base(message)
    {
        Kind = kind;
        HttpStatus = httpStatus;
    }

    /// <summary><see cref="StatusFileTooLarge"/>/<see cref="StatusDiskFull"/> to pass straight to WinFsp from
    /// <c>OnCloseHandle</c>.</summary>
    public int ToNtStatus() => Kind switch
    {
        VfsStorageLimitKind.FileTooLarge => StatusFileTooLarge,
        VfsStorageLimitKind.DiskFull => StatusDiskFull,
        _ => unchecked((int)0xC00000C5),
    };

    /// <summary>Translates an HTTP response into an exception: 413/507/429 → <see cref="VfsStorageLimitException"/>,
    /// otherwise <see cref="HttpRequestException"/>.</summary>
    public static Exception FromHttp(int statusCode, string? responseBody)
    {
        // A message the server put in the body wins over the built-in text in every branch.
        var serverError = ApiErrorJson.TryReadError(responseBody);

        if (statusCode == StatusPayloadTooLarge)
            return new VfsStorageLimitException(VfsStorageLimitKind.FileTooLarge, statusCode,
                serverError ?? "Файл слишком большой для загрузки на сервер.");

        if (statusCode == StatusInsufficientStorage)
            return new VfsStorageLimitException(VfsStorageLimitKind.DiskFull, statusCode,
                serverError ?? "На сервере недостаточно места для этого файла.");

        // 429 is reported as a storage-limit exception too, so the uploader treats it the same way
        // as 413 and 507.
        if (statusCode == 429)
            return new VfsStorageLimitException(VfsStorageLimitKind.TooManyRequests, statusCode,
                serverError ?? "Слишком много загрузок. Подождите и повторите.");

        // Other codes become HttpRequestException; without a server error the raw body is the
        // message, and a blank body gives e.g. "HTTP 500".
        return new HttpRequestException(serverError ?? (string.IsNullOrWhiteSpace(responseBody) ? $"HTTP {statusCode}" : responseBody), null,
            (HttpStatusCode)statusCode);
    }
}
