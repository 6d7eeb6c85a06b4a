/*
 * Starts a backup verification job through the backup service and returns the job description that
 * the service produces.
 */
using BrameLor.Application.Admin.Common;
using BrameLor.Application.Common.Interfaces;
using MediatR;

namespace BrameLor.Application.Admin.Commands;

public record VerifyDatabaseBackupsCommand : IRequest<DatabaseBackupJobDto>;

public class VerifyDatabaseBackupsCommandHandler : IRequestHandler<VerifyDatabaseBackupsCommand, DatabaseBackupJobDto>
{
    private readonly IDatabaseBackupService _backupService;

    public VerifyDatabaseBackupsCommandHandler(IDatabaseBackupService backupService)
    {
        _backupService = backupService;
    }

    /// <summary>
    /// No work happens here; the request carries no data, and the cancellation token is passed
    /// straight through to the service.
    /// </summary>
    public Task<DatabaseBackupJobDto> Handle(VerifyDatabaseBackupsCommand request, CancellationToken cancellationToken)
    {
        return _backupService.StartVerifyAsync(cancellationToken);
    }
}
