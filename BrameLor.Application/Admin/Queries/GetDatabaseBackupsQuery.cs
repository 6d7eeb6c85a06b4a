/*
 * Lists the database backups known to the backup service as a MediatR query with no parameters.
 * The handler returns the service's task directly without awaiting it, so both the list and any
 * exception come straight from ListBackupsAsync.
 */
using BrameLor.Application.Admin.Common;
using BrameLor.Application.Common.Interfaces;
using MediatR;

namespace BrameLor.Application.Admin.Queries;

/// <summary>
/// Получить список бэкапов БД с сервера.
/// </summary>
public record GetDatabaseBackupsQuery : IRequest<IReadOnlyList<DatabaseBackupDto>>;

/// <summary>
/// Обработчик GetDatabaseBackupsQuery.
/// </summary>
public class GetDatabaseBackupsQueryHandler : IRequestHandler<GetDatabaseBackupsQuery, IReadOnlyList<DatabaseBackupDto>>
{
    private readonly IDatabaseBackupService _backupService;

    public GetDatabaseBackupsQueryHandler(IDatabaseBackupService backupService)
    {
        _backupService = backupService;
    }

    public Task<IReadOnlyList<DatabaseBackupDto>> Handle(GetDatabaseBackupsQuery request, CancellationToken cancellationToken)
    {
        return _backupService.ListBackupsAsync(cancellationToken);
    }
}
