/*
 * Reports the status of one verification job by JobId. The handler forwards the id to the backup
 * service's verify-status lookup.
 */
using BrameLor.Application.Admin.Common;
using BrameLor.Application.Common.Interfaces;
using MediatR;

namespace BrameLor.Application.Admin.Queries;

/// <summary>
/// Статус задания проверки копии БД.
/// </summary>
public record GetDatabaseVerifyStatusQuery(string JobId) : IRequest<DatabaseBackupJobDto>;

/// <summary>
/// Обработчик GetDatabaseVerifyStatusQuery.
/// </summary>
public class GetDatabaseVerifyStatusQueryHandler : IRequestHandler<GetDatabaseVerifyStatusQuery, DatabaseBackupJobDto>
{
    private readonly IDatabaseBackupService _backupService;

    public GetDatabaseVerifyStatusQueryHandler(IDatabaseBackupService backupService)
    {
        _backupService = backupService;
    }

    /// <summary>
    /// The result is a DatabaseBackupJobDto, the same type GetDatabaseBackupStatusQuery returns;
    /// only the service method called differs.
    /// </summary>
    public Task<DatabaseBackupJobDto> Handle(GetDatabaseVerifyStatusQuery request, CancellationToken cancellationToken)
        => _backupService.GetVerifyJobStatusAsync(request.JobId, cancellationToken);
}
