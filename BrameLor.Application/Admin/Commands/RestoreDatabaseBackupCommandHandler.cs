/*
 * Starts a database restore from a named backup file once the caller has given the exact
 * confirmation, and returns the job the backup service reports. The restore starts first; only
 * after it returns are the audit entry written and a warning logged. Both carry the file name and
 * the job id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Admin.Common;
using BrameLor.Application.Common.Interfaces;

namespace BrameLor.Application.Admin.Commands;

public class RestoreDatabaseBackupCommandHandler : IRequestHandler<RestoreDatabaseBackupCommand, DatabaseRestoreJobDto>
{
    private readonly IDatabaseBackupService _backupService;
    private readonly IAuditLogService _auditLogService;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<RestoreDatabaseBackupCommandHandler> _logger;

    public RestoreDatabaseBackupCommandHandler(
        IDatabaseBackupService backupService,
        IAuditLogService auditLogService,
        ICurrentUserService currentUser,
        ILogger<RestoreDatabaseBackupCommandHandler> logger)
    {
        _backupService = backupService;
        _auditLogService = auditLogService;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task<DatabaseRestoreJobDto> Handle(RestoreDatabaseBackupCommand request, CancellationToken cancellationToken)
    {
        // The ordinal comparison is exact and case-sensitive: "YES" passes, while "yes" or " YES"
        // throws before any restore starts.
        if (!string.Equals(request.Confirm, "YES", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Для восстановления необходимо подтверждение YES");
        }

        var job = await _backupService.StartRestoreAsync(request.FileName, cancellationToken);

        // The audit entry needs a user id, so without a current user the restore still starts and
        // the warning is logged, but no audit entry is written.
        if (_currentUser.UserId is { } uid)
        {
            await _auditLogService.LogAsync(
                uid,
                "DatabaseRestore",
                "DatabaseBackup",
                request.FileName,
                $"jobId={job.JobId}",
                cancellationToken: cancellationToken);
        }

        _logger.LogWarning("Запущено восстановление БД из {File} job={JobId}", request.FileName, job.JobId);
        return job;
    }
}
