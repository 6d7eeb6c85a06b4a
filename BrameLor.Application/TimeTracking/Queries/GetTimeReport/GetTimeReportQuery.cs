/*
 * Defines a request for a time report, with optional filters by task, user and time range.
 */
using MediatR;

namespace BrameLor.Application.TimeTracking.Queries.GetTimeReport;

/// <summary>
/// Запрос отчета по времени
/// </summary>
public record GetTimeReportQuery : IRequest<Common.TimeReportDto>
{
    public Guid? TaskId { get; init; }
    public long? UserId { get; init; }
    public DateTime? From { get; init; }
    public DateTime? To { get; init; }
}
