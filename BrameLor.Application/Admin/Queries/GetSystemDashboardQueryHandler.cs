/*
 * Builds an admin dashboard snapshot from several sources. It first runs a series of count and
 * aggregate queries against the application database, awaiting each one before the next on the
 * same context. It then reads backup metadata, Hangfire recurring job information and L3 cache
 * statistics from the injected services. All results are combined into one SystemDashboardDto, and
 * nothing is kept between calls apart from the injected dependencies.
 */
using System.Linq;
using BrameLor.Application.Admin.Common;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Admin.Queries
{
    /// <summary>
    /// Обработчик запроса агрегированных системных метрик для Dashboard.
    /// </summary>
    public class GetSystemDashboardQueryHandler : IRequestHandler<GetSystemDashboardQuery, SystemDashboardDto>
    {
        /// <summary>
        /// Dependencies are assigned once in the constructor and only read by Handle.
        /// </summary>
        private readonly IApplicationDbContext _context;
        private readonly IDatabaseBackupService _backupService;
        private readonly IHangfireRecurringJobsInfo _hangfireJobs;
        private readonly IL3CacheService _l3CacheService;
        private readonly ILogger<GetSystemDashboardQueryHandler> _logger;

        public GetSystemDashboardQueryHandler(
            IApplicationDbContext context,
            IDatabaseBackupService backupService,
            IHangfireRecurringJobsInfo hangfireJobs,
            IL3CacheService l3CacheService,
            ILogger<GetSystemDashboardQueryHandler> logger)
        {
            _context = context;
            _backupService = backupService;
            _hangfireJobs = hangfireJobs;
            _l3CacheService = l3CacheService;
            _logger = logger;
        }

        /// <inheritdoc />
        public async Task<SystemDashboardDto> Handle(GetSystemDashboardQuery request, CancellationToken cancellationToken)
        {
            _logger.LogInformation("📊 Сбор метрик системы для дашборда");

            // === Users ===
            var totalUsers = await _context.Users.CountAsync(cancellationToken);
            // Active and inactive users are counted by two separate queries, and the inactive
            // count is reported to the dashboard as BlockedUsers.
            var activeUsers = await _context.Users.CountAsync(u => u.IsActive, cancellationToken);
            var inactiveUsers = await _context.Users.CountAsync(u => !u.IsActive, cancellationToken);
            // IsActivated is a different flag from IsActive, so a user who is not yet activated is
            // also counted in the active or inactive figure.
            var pendingActivationUsers = await _context.Users.CountAsync(u => !u.IsActivated, cancellationToken);

            // === Groups ===
            var totalGroups = await _context.UserGroups.CountAsync(cancellationToken);
            var totalMembers = await _context.UserGroupMembers.CountAsync(cancellationToken);

            // === Projects ===
            var totalProjects = await _context.Projects.CountAsync(cancellationToken);
            var activeProjects = await _context.Projects.CountAsync(p => !p.IsArchived, cancellationToken);
            var archivedProjects = await _context.Projects.CountAsync(p => p.IsArchived, cancellationToken);

            // === Tasks ===
            var totalTasks = await _context.Tasks.CountAsync(cancellationToken);
            // Grouping runs in the database and yields one entry per distinct status name, so the
            // dictionary keys cannot collide. For example, three "Open" tasks and two "Done" tasks
            // give {Open: 3, Done: 2}, and a status with no tasks gets no key.
            var tasksBackend = await _context.Tasks
                .GroupBy(t => t.Status.Name)
                .Select(g => new { Status = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.Status, x => x.Count, cancellationToken);

            // === VFS ===
            var totalFiles = await _context.Files.CountAsync(cancellationToken);
            // This starting value is replaced by the sum below and only stays zero when no file
            // has versions.
            var backendStorage = 0L;
            // Only files with at least one version are loaded. Each file counts with its largest
            // version FileSize: versions of 100, 250 and 180 bytes contribute 250.
            var filesWithVersions = await _context.Files
                .Where(f => f.Versions.Any())
                .Select(f => new { Id = f.Id, LatestVersionSize = f.Versions.Max(v => v.FileSize) })
                .ToListAsync(cancellationToken);
            // The sum is done in memory over the projected rows, so files without versions add
            // nothing.
            backendStorage = filesWithVersions.Sum(f => f.LatestVersionSize);

            // === Backup ===
            var lastBackupAt = (await _backupService.GetLastBackupMetaAsync(cancellationToken))?.LastBackupUtc ?? DateTime.MinValue;

            // === Hangfire ===
            var hangfireAvailable = _hangfireJobs.IsAvailable;
            // When Hangfire is unavailable, GetRecurringJobs is not called, and the DTO gets an
            // empty array instead of null.
            var recurringJobs = hangfireAvailable
                ? _hangfireJobs.GetRecurringJobs()
                : Array.Empty<HangfireRecurringJobInfoDto>();

            // === VFS L3 Cache ===
            var l3Stats = _l3CacheService.GetStatistics();

            // When no backup metadata exists, LastBackupDate carries DateTime.MinValue.
            var dashboard = new SystemDashboardDto(
                TotalUsers: totalUsers,
                ActiveUsers: activeUsers,
                BlockedUsers: inactiveUsers,
                TotalUserGroups: totalGroups,
                TotalGroupMembers: totalMembers,
                TotalProjects: totalProjects,
                ActiveProjects: activeProjects,
                ArchivedProjects: archivedProjects,
                TotalTasks: totalTasks,
                TasksByStatus: tasksBackend,
                TotalFiles: totalFiles,
                TotalStorageSizeBytes: backendStorage,
                PendingUsers: pendingActivationUsers,
                LastBackupDate: lastBackupAt,
                HangfireAvailable: hangfireAvailable,
                HangfireRecurringJobs: recurringJobs,
                L3CacheUsedBytes: l3Stats.UsedBytes,
                L3CacheLimitBytes: l3Stats.LimitBytes,
                L3CacheFillPercent: l3Stats.FillPercent,
                L3CacheEntryCount: l3Stats.EntryCount);

            // Only the user, project and task totals are logged, as structured parameters.
            _logger.LogInformation("✅ Метрики дашборда собраны: {TotalUsers} пользователей, {TotalProjects} проектов, {TotalTasks} задач",
                totalUsers, totalProjects, totalTasks);

            return dashboard;
        }
    }
}
