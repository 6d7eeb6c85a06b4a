/*
 * Reports the status of one restore job by JobId. The MediatR handler forwards the id and
 * cancellation token to the backup service's restore-status lookup and returns its
 * DatabaseRestoreJobDto unchanged.
 */
using BrameLor.Application.Admin.Common;
using BrameLor.Application.Common.Interfaces;
using MediatR;

namespace BrameLor.Application.Admin.Queries;

/// <summary>
/// Статус задания восстановления БД.
/// </summary>
public record GetDatabaseRestoreStatusQuery(string JobId) : IRequest<DatabaseRestoreJobDto>;

/// <summary>
/// Обработчик GetDatabaseRestoreStatusQuery.
/// </summary>
public class GetDatabaseRestoreStatusQueryHandler : IRequestHandler<GetDatabaseRestoreStatusQuery, DatabaseRestoreJobDto>
{
    private readonly IDatabaseBackupService _backupService;

    public GetDatabaseRestoreStatusQueryHandler(IDatabaseBackupService backupService)
    {
        _backupService = backupService;
    }

    /// <summary>
    /// The service task is returned without await, so its exceptions surface to the caller.
    /// </summary>
    public Task<DatabaseRestoreJobDto> Handle(GetDatabaseRestoreStatusQuery request, CancellationToken cancellationToken)
        => _backupService.GetRestoreJobStatusAsync(request.JobId, cancellationToken);
}
