using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BrameLor.Domain.Entities;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Tests;

[Collection("server")]
public class NotificationTests(ServerFactory factory)
{
    private Task<Guid[]> NotifyAsync(long userId, params bool[] isRead) => factory.DbAsync(async db =>
    {
        var now = DateTime.UtcNow;
        // CreatedAt goes back one minute per index, so index 0 is the newest.
        var rows = isRead.Select((read, i) => new Notification
        {
            Id = Guid.NewGuid(), UserId = userId, Type = "TaskAssigned", Message = $"Уведомление {i}", IsRead = read, CreatedAt = now.AddMinutes(-i)
        }).ToArray();
        db.Notifications.AddRange(rows);
        await db.SaveChangesAsync();
        return rows.Select(n => n.Id).ToArray();
    });

    private static async Task<int> UnreadAsync(HttpClient client) => await client.GetFromJsonAsync<int>("/api/notifications/unread-count");

    [Fact]
    public async Task Notifications_are_listed_by_page_counted_and_marked_read_one_and_all()
    {
        var (client, userId) = await factory.NewUserAsync();
        var (otherClient, otherId) = await factory.NewUserAsync();
        var ids = await NotifyAsync(userId, false, true, false);
        var othersId = (await NotifyAsync(otherId, false)).Single();

        var unread = await client.GetFromJsonAsync<JsonElement>("/api/notifications?unreadOnly=true");
        var second = await client.GetFromJsonAsync<JsonElement>("/api/notifications?limit=1&offset=1");

        // The unread filter keeps ids 0 and 2, newest first, and offset 1 with limit 1 over all of
        // them gives ids[1].
        Assert.Equal(new[] { ids[0], ids[2] }, unread.EnumerateArray().Select(n => n.GetProperty("id").GetGuid()));
        Assert.Equal(ids[1], second.EnumerateArray().Single().GetProperty("id").GetGuid());
        Assert.Equal(2, await UnreadAsync(client));
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync($"/api/notifications/{ids[0]}/read", null)).StatusCode);
        Assert.Equal(1, await UnreadAsync(client));
        // Marking another user's notification gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync($"/api/notifications/{othersId}/read", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/api/notifications/read-all", null)).StatusCode);
        Assert.Equal(0, await UnreadAsync(client));
        // Read-all touches only the caller's notifications.
        Assert.Equal(1, await UnreadAsync(otherClient));
    }

    [Fact]
    public async Task A_type_turned_off_in_my_subscriptions_is_no_longer_stored_for_me()
    {
        var (client, userId) = await factory.NewUserAsync();
        var (mentionerClient, mentionerId) = await factory.NewUserAsync();
        var email = await factory.DbAsync(db => db.Users.Where(u => u.Id == userId).Select(u => u.Email).SingleAsync());
        var chatId = Guid.NewGuid();
        await factory.DbAsync(db =>
        {
            // Only the mentioner is a member of this chat.
            db.Chats.Add(new Chat { Id = chatId, Type = "Group", Name = "Тихо", CreatedAt = DateTime.UtcNow });
            db.ChatMembers.Add(new ChatMember { ChatId = chatId, UserId = mentionerId, JoinedAt = DateTime.UtcNow });
            return db.SaveChangesAsync();
        });

        // Turning in-app off while email stays on is stored as one subscription row with both
        // flags.
        var response = await client.PutAsJsonAsync("/api/notifications/subscriptions",
            new { notificationType = "UserMentioned", inAppEnabled = false, emailEnabled = true, telegramEnabled = false });

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.True(await factory.DbAsync(db => db.UserSubscriptions.AnyAsync(s => s.UserId == userId && s.NotificationType == "UserMentioned" && !s.InAppEnabled && s.EmailEnabled)));
        await using var hub = await factory.ConnectAsync("/hubs/chat", mentionerClient);
        // The mention uses the local part of the user's email.
        await hub.InvokeAsync("SendMessage", chatId.ToString(), $"@{email.Split('@')[0]}, тише", null, null);
        // With in-app delivery off, no notification row for this chat is stored for the user.
        Assert.False(await factory.DbAsync(db => db.Notifications.AnyAsync(n => n.UserId == userId && n.EntityId == chatId)));
    }

    [Fact]
    public async Task A_push_endpoint_is_stored_once_per_user_renewed_and_removed()
    {
        var (client, userId) = await factory.NewUserAsync();
        const string endpoint = "http://localhost:9/push/abc";

        (await client.PostAsJsonAsync("/api/push/subscribe", new { endpoint, p256dh = "key-1", auth = "auth-1" })).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync("/api/push/subscribe", new { endpoint, p256dh = "key-2", auth = "auth-2", userAgent = "Firefox" })).EnsureSuccessStatusCode();

        var stored = await factory.DbAsync(db => db.PushSubscriptions.Where(s => s.UserId == userId).ToListAsync());
        Assert.Equal("key-2", Assert.Single(stored).P256dh);
        (await client.PostAsJsonAsync("/api/push/unsubscribe", new { endpoint })).EnsureSuccessStatusCode();
        // Unsubscribing needs only the endpoint.
        Assert.False(await factory.DbAsync(db => db.PushSubscriptions.AnyAsync(s => s.UserId == userId)));
    }
}
