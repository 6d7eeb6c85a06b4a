/*
 * Forwards the backup request to IDatabaseBackupService.StartBackupAsync and returns the job DTO
 * it produces. The command carries no data, so only the cancellation token is passed on.
 */
using BrameLor.Application.Common.Interfaces;
using MediatR;
using System.Threading;
using System.Threading.Tasks;

namespace BrameLor.Application.Admin.Commands;

/// <summary>
/// Handler для CreateDatabaseBackupCommand.
/// Запускает бэкап и возвращает jobId + статус запуска.
/// </summary>
public class CreateDatabaseBackupCommandHandler : IRequestHandler<CreateDatabaseBackupCommand, Common.DatabaseBackupJobDto>
{
    private readonly IDatabaseBackupService _backupService;

    public CreateDatabaseBackupCommandHandler(IDatabaseBackupService backupService)
    {
        _backupService = backupService;
    }

    public Task<Common.DatabaseBackupJobDto> Handle(CreateDatabaseBackupCommand request, CancellationToken cancellationToken)
    {
        // The service's task is returned without await, so its result and any exception reach the
        // caller directly.
        return _backupService.StartBackupAsync(cancellationToken);
    }
}
