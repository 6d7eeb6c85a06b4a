using BrameLor.Wpf.Services.Reports.Models;

namespace BrameLor.Wpf.Services.Reports;

/// <summary>
/// Report templates, generated reports and their history, and scheduled reports.
/// </summary>
public interface IReportsService
{
    Task<List<ReportTemplateModel>> GetTemplatesAsync(long userId, CancellationToken cancellationToken = default);
    Task<ReportTemplateModel?> CreateTemplateAsync(string name, string config, bool isShared, long ownerId, CancellationToken cancellationToken = default);
    Task<bool> UpdateTemplateAsync(Guid templateId, string name, string config, bool isShared, CancellationToken cancellationToken = default);
    Task<bool> DeleteTemplateAsync(Guid templateId, CancellationToken cancellationToken = default);
    Task<ReportModel?> GenerateReportAsync(GenerateReportRequestModel request, CancellationToken cancellationToken = default);
    Task<List<ReportModel>> GetReportHistoryAsync(long userId, CancellationToken cancellationToken = default);
    Task<bool> ExportReportAsync(Guid reportId, string format, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike templates and report history, scheduled reports are fetched without a user id.
    /// </summary>
    Task<List<ScheduledReportModel>> GetScheduledReportsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Timing is given as a cron expression string. Parameters and recipients may both be null.
    /// </summary>
    Task<ScheduledReportModel?> CreateScheduledReportAsync(Guid templateId, string cronExpression, Dictionary<string, object>? parameters, string? recipients, CancellationToken cancellationToken = default);
    Task<ScheduledReportModel?> UpdateScheduledReportAsync(UpdateScheduledReportModel schedule, CancellationToken cancellationToken = default);
    Task<bool> DeleteScheduledReportAsync(Guid scheduleId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The wanted state is passed in isActive, so the call sets the flag rather than flipping it.
    /// </summary>
    Task<bool> ToggleScheduleActiveAsync(Guid scheduleId, bool isActive, CancellationToken cancellationToken = default);
}
