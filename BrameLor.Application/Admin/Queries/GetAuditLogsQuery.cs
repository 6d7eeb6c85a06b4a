using BrameLor.Application.Admin.Common;
using MediatR;

namespace BrameLor.Application.Admin.Queries;

/// <summary>
/// Запрос журнала аудита с фильтрами и постраничным выводом; Page starts at 1.
/// </summary>
public record GetAuditLogsQuery : IRequest<PagedResult<AuditLogDto>>
{
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 50;
    public long? UserId { get; init; }
    public string? Action { get; init; }
    public string? EntityType { get; init; }
    public DateTime? From { get; init; }
    public DateTime? To { get; init; }
}
