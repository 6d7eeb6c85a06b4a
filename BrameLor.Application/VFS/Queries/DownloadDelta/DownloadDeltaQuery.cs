/*
 * Request and reply shapes for a delta download: the client sends a path, its hash and an optional
 * version, and gets back a not-modified answer, a binary delta or the full bytes.
 */
using MediatR;

namespace BrameLor.Application.VFS.Queries.DownloadDelta;

public class DownloadDeltaQuery : IRequest<DownloadDeltaResult>
{
    public required string VirtualPath { get; init; }
    public required string ClientHash { get; init; }
    public int? ClientVersion { get; init; }
}

public class DownloadDeltaResult
{
    public bool IsDelta { get; init; }
    public bool NotModified { get; init; }
    public byte[] Data { get; init; } = Array.Empty<byte>();
    public string ServerHash { get; init; } = string.Empty;
    public long FullFileSize { get; init; }
    public int ServerVersion { get; init; }
}
