using BrameLor.Application.VFS.Commands.CleanupExpiredFileLocks;
using MediatR;

namespace BrameLor.WebApi.Services;

/// <summary>
/// Hangfire runs this every minute: CleanupExpiredFileLocksCommand releases the locks whose holder
/// stopped sending heartbeats, and tells the clients they are free.
/// </summary>
public class FileLockCleanupJob
{
    public const string JobId = "vfs-expired-file-locks";

    private readonly ISender _sender;

    public FileLockCleanupJob(ISender sender) => _sender = sender;

    public Task RunAsync(CancellationToken cancellationToken) => _sender.Send(new CleanupExpiredFileLocksCommand(), cancellationToken);
}
