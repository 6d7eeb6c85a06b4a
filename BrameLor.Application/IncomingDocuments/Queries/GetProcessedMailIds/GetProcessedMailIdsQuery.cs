using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.IncomingDocuments.Queries.GetProcessedMailIds;

/// <summary>
/// Запрос множества Message-ID обработанных писем.
/// </summary>
public record GetProcessedMailIdsQuery : IRequest<HashSet<string>>
{
    /// <summary>
    /// Максимальный возраст записей в днях.
    /// Записи старше этого срока не возвращаются.
    /// </summary>
    public int MaxAgeDays { get; init; } = 30;
}

/// <summary>
/// Обработчик запроса обработанных Message-ID.
/// </summary>
public class GetProcessedMailIdsQueryHandler(IApplicationDbContext context)
    : IRequestHandler<GetProcessedMailIdsQuery, HashSet<string>>
{
    public async Task<HashSet<string>> Handle(GetProcessedMailIdsQuery request, CancellationToken cancellationToken)
    {
        // MaxAgeDays 30 at noon UTC sets the cutoff to noon UTC thirty days earlier; records
        // processed exactly at the cutoff are kept.
        var cutoff = DateTime.UtcNow.AddDays(-request.MaxAgeDays);

        var ids = await context.ProcessedMails
            .Where(p => p.ProcessedAt >= cutoff)
            .Select(p => p.MessageId)
            .ToListAsync(cancellationToken);

        // Duplicate Message-IDs collapse into one entry; an empty result gives an empty set, not
        // null.
        return new HashSet<string>(ids);
    }
}
