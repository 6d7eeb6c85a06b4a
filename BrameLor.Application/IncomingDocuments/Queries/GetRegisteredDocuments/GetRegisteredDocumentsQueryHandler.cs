/*
 * Returns one page of registered incoming documents, newest first, together with the total number
 * of registered documents. The handler builds one filtered, untracked query, counts it, then pages
 * it and projects it into list DTOs, so each request runs two database queries.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using BrameLor.Application.IncomingDocuments.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.IncomingDocuments.Queries.GetRegisteredDocuments;

/// <summary>
/// Результат запроса получения реестра входящих документов.
/// </summary>
public record GetRegisteredDocumentsResult
{
    /// <summary>
    /// Данные документов реестра.
    /// </summary>
    public required List<RegisteredDocumentListDto> Data { get; init; }

    /// <summary>
    /// Общее количество зарегистрированных документов.
    /// </summary>
    public int TotalCount { get; init; }
}

/// <summary>
/// Обработчик запроса реестра входящих документов.
/// </summary>
public class GetRegisteredDocumentsQueryHandler(IApplicationDbContext context) : IRequestHandler<GetRegisteredDocumentsQuery, GetRegisteredDocumentsResult>
{
    public async Task<GetRegisteredDocumentsResult> Handle(GetRegisteredDocumentsQuery request, CancellationToken cancellationToken)
    {
        // Only rows whose Status is exactly "Registered" are read, and they are read without
        // change tracking since they are only projected.
        var query = context.IncomingDocuments
            .Where(d => d.Status == "Registered")
            .AsNoTracking();

        // The count runs before Skip and Take, so TotalCount covers all registered rows: with 250
        // rows, Offset 200 and Limit 50 return 50 items and TotalCount 250.
        var totalCount = await query.CountAsync(cancellationToken);

        // Sorting before paging keeps pages in newest-first order, and a document without an
        // assignee gets a null AssigneeName.
        var items = await query
            .OrderByDescending(d => d.RegisteredAt)
            .Skip(request.Offset)
            .Take(request.Limit)
            .Select(d => new RegisteredDocumentListDto
            {
                Id = d.Id,
                RegistrationNumber = d.RegistrationNumber!,
                RegisteredAt = d.RegisteredAt,
                SenderEmail = d.SenderEmail,
                Subject = d.Subject,
                AssigneeName = d.Assignee != null ? d.Assignee.FullName : null,
                MessageId = d.MessageId,
                ReceivedAt = d.ReceivedAt
            })
            .ToListAsync(cancellationToken);

        return new GetRegisteredDocumentsResult
        {
            Data = items,
            TotalCount = totalCount
        };
    }
}
