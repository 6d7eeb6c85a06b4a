using MediatR;

namespace BrameLor.Application.Reports.Commands.UpdateScheduledReport;

/// <summary>
/// Команда обновления запланированного отчета
/// </summary>
public class UpdateScheduledReportCommand : IRequest<Unit>
{
    /// <summary>
    /// Идентификатор запланированного отчета
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// CRON-выражение для расписания
    /// </summary>
    public string ScheduleCron { get; set; } = string.Empty;

    /// <summary>
    /// Получатели отчета
    /// </summary>
    public string[] Recipients { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Активно ли расписание
    /// </summary>
    public bool IsActive { get; set; }
}
