using BrameLor.Application.Communication.Commands.MarkAllNotificationsAsRead;
using BrameLor.Application.Communication.Commands.MarkNotificationAsRead;
using BrameLor.Application.Communication.Commands.PushSubscribe;
using BrameLor.Application.Communication.Commands.UpdateUserSubscriptions;
using BrameLor.Application.Communication.Queries.GetUnreadNotificationsCount;
using BrameLor.Application.Communication.Queries.GetUserNotifications;
using MediatR;

namespace BrameLor.WebApi.Endpoints;

/// <summary>
/// The caller's notifications (api/notifications): the list, the unread count, marking read, and the
/// per-type channels; web push endpoints of the caller's browsers (api/push).
/// </summary>
public static class NotificationEndpoints
{
    public static IEndpointRouteBuilder MapNotificationEndpoints(this IEndpointRouteBuilder app)
    {
        // No route takes a user id, and none of the requests is given one here.
        var group = app.MapGroup("api/notifications").RequireAuthorization();

        // Omitted values default to all notifications, 50 from offset 0.
        group.MapGet("", async (bool? unreadOnly, int? limit, int? offset, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetUserNotificationsQuery
            {
                UnreadOnly = unreadOnly ?? false,
                Limit = limit ?? 50,
                Offset = offset ?? 0
            }, ct)));

        group.MapGet("unread-count", async (ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetUnreadNotificationsCountQuery(), ct)));

        group.MapPost("{notificationId:guid}/read", async (Guid notificationId, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new MarkNotificationAsReadCommand { NotificationId = notificationId }, ct);
            return Results.NoContent();
        });

        group.MapPost("read-all", async (ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new MarkAllNotificationsAsReadCommand(), ct);
            return Results.NoContent();
        });

        // The body binds straight to the command, with no request record in between.
        group.MapPut("subscriptions", async (UpdateUserSubscriptionsCommand command, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(command, ct);
            return Results.NoContent();
        });

        // Push routes form a separate group under api/push with the same sign-in requirement.
        var push = app.MapGroup("api/push").RequireAuthorization();

        push.MapPost("subscribe", async (SubscribePushCommand command, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(command, ct);
            return Results.NoContent();
        });

        push.MapPost("unsubscribe", async (UnsubscribePushCommand command, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(command, ct);
            return Results.NoContent();
        });

        return app;
    }
}
