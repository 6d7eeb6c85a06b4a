/*
 * Exposes the backup journal as a MediatR query. Its handler passes the requested tail size and
 * the cancellation token straight to the backup service and returns the entries unchanged.
 */
using BrameLor.Application.Admin.Common;
using BrameLor.Application.Common.Interfaces;
using MediatR;

namespace BrameLor.Application.Admin.Queries;

/// <summary>
/// Последние записи журнала job'ов резервного копирования.
/// </summary>
public record GetDatabaseBackupJournalQuery(int Tail = 100) : IRequest<IReadOnlyList<DatabaseBackupJournalEntryDto>>;

/// <summary>
/// Tail defaults to 100 when the query is created without an argument, and no further bound is
/// applied here.
/// </summary>
public class GetDatabaseBackupJournalQueryHandler : IRequestHandler<GetDatabaseBackupJournalQuery, IReadOnlyList<DatabaseBackupJournalEntryDto>>
{
    private readonly IDatabaseBackupService _backupService;

    public GetDatabaseBackupJournalQueryHandler(IDatabaseBackupService backupService)
    {
        _backupService = backupService;
    }

    public Task<IReadOnlyList<DatabaseBackupJournalEntryDto>> Handle(GetDatabaseBackupJournalQuery request, CancellationToken cancellationToken)
        => _backupService.GetJournalAsync(request.Tail, cancellationToken);
}
