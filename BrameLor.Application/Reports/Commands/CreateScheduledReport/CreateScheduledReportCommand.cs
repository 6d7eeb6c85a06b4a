/*
 * MediatR request that schedules a report from an existing template, carrying a cron string, a
 * recipient list and an active flag that defaults to true.
 */
using MediatR;
using BrameLor.Application.Reports.Common;

namespace BrameLor.Application.Reports.Commands.CreateScheduledReport;

public class CreateScheduledReportCommand : IRequest<ScheduledReportDto>
{
    public Guid ReportTemplateId { get; set; }
    public string ScheduleCron { get; set; } = string.Empty;
    public string[] Recipients { get; set; } = Array.Empty<string>();
    public bool IsActive { get; set; } = true;
}
