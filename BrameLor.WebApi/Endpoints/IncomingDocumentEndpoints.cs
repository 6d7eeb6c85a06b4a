using BrameLor.Application.IncomingDocuments.Commands.MarkMailProcessed;
using BrameLor.Application.IncomingDocuments.Commands.RegisterIncomingDocument;
using BrameLor.Application.IncomingDocuments.Queries.GetProcessedMailIds;
using BrameLor.Application.IncomingDocuments.Queries.GetRegisteredDocuments;
using MediatR;

namespace BrameLor.WebApi.Endpoints;

/// <summary>Incoming documents: mails registered with a number, and the mails already processed.</summary>
public static class IncomingDocumentEndpoints
{
    /// <summary>
    /// Only ReceivedAt is required. Missing From, Subject and MessageId become empty strings.
    /// BodyPreview and AssigneeId stay null.
    /// </summary>
    public record RegisterMailRequest(string? From, string? Subject, string? BodyPreview, string? MessageId, DateTime ReceivedAt, long? AssigneeId);

    public record MarkProcessedRequest(string MessageId, string Action);

    public static IEndpointRouteBuilder MapIncomingDocumentEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("api/incoming-documents").RequireAuthorization();

        group.MapPost("register", async (RegisterMailRequest request, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new RegisterIncomingDocumentCommand(
                request.From ?? string.Empty,
                request.Subject ?? string.Empty,
                request.BodyPreview,
                request.MessageId ?? string.Empty,
                request.ReceivedAt,
                request.AssigneeId), ct)));

        // Omitted paging defaults to 100 documents from offset 0.
        group.MapGet("", async (int? limit, int? offset, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetRegisteredDocumentsQuery { Limit = limit ?? 100, Offset = offset ?? 0 }, ct)));

        // The mail client's marks (Registered, Ignored) guard against processing a mail twice.
        group.MapPost("processed", async (MarkProcessedRequest request, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new MarkMailProcessedCommand { MessageId = request.MessageId, Action = request.Action }, ct);
            return Results.NoContent();
        });

        // Without maxAgeDays, the query gets MaxAgeDays = 30.
        group.MapGet("processed-ids", async (int? maxAgeDays, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetProcessedMailIdsQuery { MaxAgeDays = maxAgeDays ?? 30 }, ct)));

        return app;
    }
}
