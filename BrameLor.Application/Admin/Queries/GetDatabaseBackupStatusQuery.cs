/*
 * Looks up the status of one backup job by its JobId through a MediatR query. The handler forwards
 * the id and cancellation token to the backup service and returns its DatabaseBackupJobDto as is.
 */
using BrameLor.Application.Admin.Common;
using BrameLor.Application.Common.Interfaces;
using MediatR;

namespace BrameLor.Application.Admin.Queries;

/// <summary>
/// Статус задания резервного копирования.
/// </summary>
public record GetDatabaseBackupStatusQuery(string JobId) : IRequest<DatabaseBackupJobDto>;

/// <summary>
/// Обработчик GetDatabaseBackupStatusQuery.
/// </summary>
public class GetDatabaseBackupStatusQueryHandler : IRequestHandler<GetDatabaseBackupStatusQuery, DatabaseBackupJobDto>
{
    private readonly IDatabaseBackupService _backupService;

    public GetDatabaseBackupStatusQueryHandler(IDatabaseBackupService backupService)
    {
        _backupService = backupService;
    }

    /// <summary>
    /// Whatever the service returns or throws goes to the caller unchanged.
    /// </summary>
    public Task<DatabaseBackupJobDto> Handle(GetDatabaseBackupStatusQuery request, CancellationToken cancellationToken)
        => _backupService.GetBackupJobStatusAsync(request.JobId, cancellationToken);
}
