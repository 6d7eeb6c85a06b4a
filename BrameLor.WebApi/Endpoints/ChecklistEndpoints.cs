using BrameLor.Application.Tasks.Commands;
using BrameLor.Application.Tasks.Queries;
using MediatR;

namespace BrameLor.WebApi.Endpoints;

/// <summary>
/// Checklists of a task and their items, as the client's ChecklistService calls them. A new
/// checklist or item answers with its id as a JSON string.
/// </summary>
public static class ChecklistEndpoints
{
    public record ChecklistRequest(string? Title);

    public record ChecklistItemRequest(Guid ChecklistId, string? Text, bool IsCompleted);

    public static IEndpointRouteBuilder MapChecklistEndpoints(this IEndpointRouteBuilder app)
    {
        // This route lives under api/tasks, outside the checklists group, so it declares its own
        // authorization.
        app.MapGet("api/tasks/{taskId:guid}/checklists", async (Guid taskId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetChecklistsByTaskQuery(taskId), ct))).RequireAuthorization();

        var checklists = app.MapGroup("api/checklists").RequireAuthorization();

        checklists.MapGet("{checklistId:guid}", async (Guid checklistId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetChecklistByIdQuery(checklistId), ct)));

        // Returns the new checklist's id as a JSON string.
        checklists.MapPost("", async (CreateChecklistCommand command, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(command, ct)));

        checklists.MapPut("{checklistId:guid}", async (Guid checklistId, ChecklistRequest request, ISender sender, CancellationToken ct) =>
        {
            // A missing title is sent as an empty string.
            await sender.Send(new UpdateChecklistCommand(checklistId, request.Title ?? string.Empty), ct);
            return Results.NoContent();
        });

        checklists.MapDelete("{checklistId:guid}", async (Guid checklistId, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new DeleteChecklistCommand(checklistId), ct);
            return Results.NoContent();
        });

        var items = app.MapGroup("api/checklist-items").RequireAuthorization();

        // The checklist comes from the body. IsCompleted is not used when adding, and a missing
        // text becomes an empty string.
        items.MapPost("", async (ChecklistItemRequest request, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new AddChecklistItemCommand(request.ChecklistId, request.Text ?? string.Empty), ct)));

        // The item id comes from the path but its checklist from the body, so the client sends
        // both.
        items.MapPut("{itemId:guid}", async (Guid itemId, ChecklistItemRequest request, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new UpdateChecklistItemCommand(request.ChecklistId, itemId, request.Text ?? string.Empty, request.IsCompleted), ct);
            return Results.NoContent();
        });

        // The client sends the item's id only; the command also names its checklist.
        items.MapDelete("{itemId:guid}", async (Guid itemId, ISender sender, CancellationToken ct) =>
        {
            // An unknown item answers 404, and no delete command is sent.
            if (await sender.Send(new GetChecklistItemByIdQuery(itemId), ct) is not { } item)
                return Results.NotFound();
            await sender.Send(new DeleteChecklistItemCommand(item.ChecklistId, itemId), ct);
            return Results.NoContent();
        });

        return app;
    }
}
