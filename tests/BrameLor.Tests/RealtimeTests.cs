using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BrameLor.Domain.Entities;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Tests;

[Collection("server")]
public class RealtimeTests(ServerFactory factory)
{
    /// <summary>
    /// One bound for every hub wait, so a lost message fails instead of hanging.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task A_message_sent_through_the_chat_hub_reaches_the_other_member_and_is_stored()
    {
        var (senderClient, senderId) = await factory.NewUserAsync();
        var (readerClient, readerId) = await factory.NewUserAsync();
        // The email is read so the mention can use its local part.
        var readerEmail = await factory.DbAsync(db => db.Users.Where(u => u.Id == readerId).Select(u => u.Email).SingleAsync());
        var chatId = Guid.NewGuid();
        await factory.DbAsync(db =>
        {
            db.Chats.Add(new Chat { Id = chatId, Type = "Group", Name = "Двое", CreatedAt = DateTime.UtcNow });
            db.ChatMembers.AddRange(
                new ChatMember { ChatId = chatId, UserId = senderId, JoinedAt = DateTime.UtcNow },
                new ChatMember { ChatId = chatId, UserId = readerId, JoinedAt = DateTime.UtcNow });
            return db.SaveChangesAsync();
        });
        // The sender and reader each hold a chat connection. The reader also holds a notifications
        // connection, where the mention arrives.
        await using var sender = await factory.ConnectAsync("/hubs/chat", senderClient);
        await using var reader = await factory.ConnectAsync("/hubs/chat", readerClient);
        await using var readerNotifications = await factory.ConnectAsync("/hubs/notifications", readerClient);
        var received = new TaskCompletionSource<JsonElement>();
        var mentioned = new TaskCompletionSource<string>();
        reader.On<JsonElement>("ReceiveMessage", m => received.TrySetResult(m));
        readerNotifications.On<Guid, string, string, string>("OnUserMentioned", (_, chatName, _, _) => mentioned.TrySetResult(chatName));
        // The reader joins before anything is sent, so the message finds a connection already in
        // the chat.
        await reader.InvokeAsync("JoinChat", chatId.ToString());
        // The mention is "@" plus the email's local part, e.g. "name@host" gives "@name".
        var text = $"Привет, @{readerEmail.Split('@')[0]}";

        await sender.InvokeAsync("SendMessage", chatId.ToString(), text, null, null);

        var message = await received.Task.WaitAsync(Wait);
        Assert.Equal(text, message.GetProperty("content").GetString());
        Assert.Equal(senderId, message.GetProperty("userId").GetInt64());
        // The second argument of OnUserMentioned is the chat name.
        Assert.Equal("Двое", await mentioned.Task.WaitAsync(Wait));
        Assert.True(await factory.DbAsync(db => db.ChatMessages.AnyAsync(m => m.ChatId == chatId && m.UserId == senderId && m.Content == text)));
        // The mention is also stored as a notification whose EntityId is the chat.
        Assert.True(await factory.DbAsync(db => db.Notifications.AnyAsync(n => n.UserId == readerId && n.Type == "UserMentioned" && n.EntityId == chatId)));
    }

    [Fact]
    public async Task A_device_report_request_reaches_the_named_instance_and_its_report_completes_it()
    {
        var admin = await factory.AdminAsync();
        var (deviceClient, _) = await factory.NewUserAsync();
        var instanceId = Guid.NewGuid();
        // Two connections for the same user, each with its own instance id; only the named one
        // must be asked.
        await using var device = await factory.ConnectAsync("/hubs/notifications", deviceClient, instanceId);
        await using var otherDevice = await factory.ConnectAsync("/hubs/notifications", deviceClient, Guid.NewGuid());
        var otherAsked = false;
        // This flag must stay false: the request goes to the named instance, not to every
        // connection of the user.
        otherDevice.On<Guid, Guid>("RequestDeviceOnlineSystemInfo", (_, _) => otherAsked = true);
        // The device answers by posting its report under the requestId it was sent. That post lets
        // the pending GET complete.
        device.On<Guid, Guid>("RequestDeviceOnlineSystemInfo", async (requestId, target) =>
            await deviceClient.PostAsJsonAsync("/api/v1/device-online-system-info/report",
                new { requestId, report = new { clientInstanceId = target, windowsUser = "CORP\\ivanov", cpuUsagePercent = 12.5 } }));

        var response = await admin.GetAsync($"/api/v1/device-online-system-info/{instanceId}");

        response.EnsureSuccessStatusCode();
        var report = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(instanceId, report.GetProperty("clientInstanceId").GetGuid());
        Assert.Equal("CORP\\ivanov", report.GetProperty("windowsUser").GetString());
        Assert.False(otherAsked);
        // An instance with no connection gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/v1/device-online-system-info/{Guid.NewGuid()}")).StatusCode);
    }
}
