using System.Security.Claims;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Reports.Commands.GenerateReport;
using Cronos;
using FluentValidation.Results;
using Hangfire;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.WebApi.Services;

/// <summary>
/// One Hangfire recurring job per active scheduled report, named "scheduled-report-{id}", on its
/// cron (UTC). A run generates the report through GenerateReportCommand as the template's owner: a
/// job has no request, so this scope's CurrentUserService runs as that user, and the report lands
/// in the owner's history with its data kept for export. A run whose scheduled report is gone or
/// inactive removes its job.
/// </summary>
public class ScheduledReportJobService : IScheduledReportJobService
{
    private readonly IRecurringJobManager _recurringJobs;
    private readonly IApplicationDbContext _context;
    private readonly CurrentUserService _currentUser;
    private readonly ISender _sender;
    private readonly ReportExportService _exports;
    private readonly ILogger<ScheduledReportJobService> _logger;

    public ScheduledReportJobService(
        IRecurringJobManager recurringJobs,
        IApplicationDbContext context,
        CurrentUserService currentUser,
        ISender sender,
        ReportExportService exports,
        ILogger<ScheduledReportJobService> logger)
    {
        _recurringJobs = recurringJobs;
        _context = context;
        _currentUser = currentUser;
        _sender = sender;
        _exports = exports;
        _logger = logger;
    }

    public static string JobId(Guid scheduledReportId) => $"scheduled-report-{scheduledReportId}";

    /// <summary>
    /// Refuses a cron that Hangfire would not take (5 parts, or 6 with seconds), before a schedule
    /// is stored with it.
    /// </summary>
    public static void ValidateCron(string? cronExpression)
    {
        try
        {
            var parts = cronExpression?.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length ?? 0;
            CronExpression.Parse(cronExpression ?? string.Empty, parts == 6 ? CronFormat.IncludeSeconds : CronFormat.Standard);
        }
        catch (CronFormatException ex)
        {
            throw new ValidationException([new ValidationFailure("scheduleCron", ex.Message)]);
        }
    }

    public Task ScheduleReportJobAsync(Guid scheduledReportId, string cronExpression, CancellationToken cancellationToken = default)
    {
        _recurringJobs.AddOrUpdate<IScheduledReportJobService>(JobId(scheduledReportId),
            job => job.GenerateScheduledReportAsync(scheduledReportId), cronExpression, new RecurringJobOptions());
        return Task.CompletedTask;
    }

    public Task RemoveScheduledReportJobAsync(Guid scheduledReportId, CancellationToken cancellationToken = default)
    {
        _recurringJobs.RemoveIfExists(JobId(scheduledReportId));
        return Task.CompletedTask;
    }

    public async Task GenerateScheduledReportAsync(Guid scheduledReportId)
    {
        var scheduled = await _context.ScheduledReports
            .Include(sr => sr.ReportTemplate).ThenInclude(rt => rt.Owner)
            .FirstOrDefaultAsync(sr => sr.Id == scheduledReportId);
        if (scheduled == null || !scheduled.IsActive)
        {
            await RemoveScheduledReportJobAsync(scheduledReportId);
            return;
        }

        var owner = scheduled.ReportTemplate.Owner;
        _currentUser.RunAs = new ClaimsPrincipal(new ClaimsIdentity(
        [
            new Claim(JwtClaims.Subject, owner.Id.ToString()),
            new Claim(JwtClaims.Email, owner.Email),
            new Claim(JwtClaims.Name, owner.FullName)
        ], "ScheduledReport"));
        var report = await _sender.Send(new GenerateReportCommand { TemplateId = scheduled.ReportTemplateId });
        await _exports.SaveDataAsync(report.Id, report.Data);

        scheduled.LastGeneratedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync(CancellationToken.None);
        _logger.LogInformation("Запланированный отчет {ScheduledReportId}: сформирован отчет {ReportId}", scheduledReportId, report.Id);
    }
}
