using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BrameLor.Domain.Entities;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using FileEntity = BrameLor.Domain.Entities.File;

namespace BrameLor.Tests;

[Collection("server")]
public class ChatTests(ServerFactory factory)
{
    /// <summary>A project with the given users as members in the "Гость" role (it may view projects).</summary>
    private Task<Guid> NewProjectAsync(params long[] memberIds) => factory.DbAsync(async db =>
    {
        var guest = await db.Roles.SingleAsync(r => r.Name == "Гость");
        // Six hex characters of a fresh Guid keep project names apart between tests.
        var project = new Project { Id = Guid.NewGuid(), Name = "Чатный " + Guid.NewGuid().ToString("N")[..6], ManagerId = 1, CreatedAt = DateTime.UtcNow };
        db.Projects.Add(project);
        foreach (var userId in memberIds)
            db.ProjectMembers.Add(new ProjectMember { ProjectId = project.Id, UserId = userId, Role = guest.Name, RoleId = guest.Id });
        await db.SaveChangesAsync();
        return project.Id;
    });

    /// <summary>
    /// Chats are written straight to the database with exactly these members, bypassing the create
    /// endpoint.
    /// </summary>
    private Task<Guid> NewChatAsync(string type, Guid? relatedEntityId, params long[] memberIds) => factory.DbAsync(async db =>
    {
        var chat = new Chat { Id = Guid.NewGuid(), Type = type, RelatedEntityId = relatedEntityId, Name = "Обсуждение", CreatedAt = DateTime.UtcNow };
        db.Chats.Add(chat);
        foreach (var userId in memberIds)
            db.ChatMembers.Add(new ChatMember { ChatId = chat.Id, UserId = userId, JoinedAt = DateTime.UtcNow });
        await db.SaveChangesAsync();
        return chat.Id;
    });

    [Fact]
    public async Task The_chat_of_a_project_is_created_when_missing_then_found_and_listed()
    {
        var (client, userId) = await factory.NewUserAsync();
        var (stranger, _) = await factory.NewUserAsync();
        var projectId = await NewProjectAsync(userId);
        var byEntity = $"/api/v1/chats/by-entity/Project/{projectId}";
        // Before any chat exists the lookup answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(byEntity)).StatusCode);

        var created = await client.PostAsJsonAsync("/api/v1/chats",
            new { name = "Проект", memberUserIds = new[] { userId }, relatedEntityType = "Project", relatedEntityId = projectId });

        created.EnsureSuccessStatusCode();
        var chatId = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        var found = await client.GetFromJsonAsync<JsonElement>(byEntity);
        Assert.Equal(chatId, found.GetProperty("id").GetGuid());
        Assert.Equal("Project", found.GetProperty("type").GetString());
        var mine = await client.GetFromJsonAsync<JsonElement>($"/api/v1/chats?chatType=Project&relatedEntityId={projectId}");
        Assert.Equal(chatId, mine.EnumerateArray().Single().GetProperty("id").GetGuid());
        // A user outside the project also gets 404, the same answer as when no chat exists.
        Assert.Equal(HttpStatusCode.NotFound, (await stranger.GetAsync(byEntity)).StatusCode);
    }

    [Fact]
    public async Task A_message_with_a_project_file_and_an_all_mention_is_sent_and_read_back_page_by_page()
    {
        var (senderClient, senderId) = await factory.NewUserAsync();
        var (_, memberId) = await factory.NewUserAsync();
        var projectId = await NewProjectAsync(senderId, memberId);
        // Only the sender is a chat member; the other user belongs to the project alone, yet @all
        // still notifies them, while the sender gets no notification.
        var chatId = await NewChatAsync("Project", projectId, senderId);
        var fileId = await factory.DbAsync(async db =>
        {
            var file = new FileEntity { Id = Guid.NewGuid(), Name = "план.dwg", Path = "/Чатный/план.dwg", ProjectId = projectId, CreatedById = senderId, CreatedAt = DateTime.UtcNow };
            db.Files.Add(file);
            await db.SaveChangesAsync();
            return file.Id;
        });
        await using var hub = await factory.ConnectAsync("/hubs/chat", senderClient);

        // The last two arguments are null; the attachment list is the fourth.
        await hub.InvokeAsync("SendMessage", chatId.ToString(), "Первое", null, null);
        await hub.InvokeAsync("SendMessage", chatId.ToString(), "Смотрите, @all", null,
            new[] { new { fileId, displayName = (string?)null } });

        // Messages come newest first: offset 0 is the second message sent, offset 1 the first.
        var newest = await senderClient.GetFromJsonAsync<JsonElement>($"/api/v1/chats/{chatId}/messages?limit=1&offset=0");
        var attachment = newest.EnumerateArray().Single().GetProperty("attachments").EnumerateArray().Single();
        Assert.Equal(fileId, attachment.GetProperty("fileId").GetGuid());
        Assert.Equal("план.dwg", attachment.GetProperty("fileName").GetString());
        Assert.Equal("/Чатный/план.dwg", attachment.GetProperty("virtualPath").GetString());
        var older = await senderClient.GetFromJsonAsync<JsonElement>($"/api/v1/chats/{chatId}/messages?limit=1&offset=1");
        Assert.Equal("Первое", older.EnumerateArray().Single().GetProperty("content").GetString());
        Assert.True(await factory.DbAsync(db => db.Notifications.AnyAsync(n => n.UserId == memberId && n.Type == "UserMentioned" && n.EntityId == chatId)));
        Assert.False(await factory.DbAsync(db => db.Notifications.AnyAsync(n => n.UserId == senderId && n.EntityId == chatId)));
    }

    [Fact]
    public async Task A_file_of_another_project_is_refused_as_an_attachment()
    {
        var (client, userId) = await factory.NewUserAsync();
        var chatId = await NewChatAsync("Project", await NewProjectAsync(userId), userId);
        // This project has no members; its file must be refused as an attachment in another
        // project's chat.
        var otherProjectId = await NewProjectAsync();
        var fileId = await factory.DbAsync(async db =>
        {
            var file = new FileEntity { Id = Guid.NewGuid(), Name = "чужой.pdf", Path = "/Другой/чужой.pdf", ProjectId = otherProjectId, CreatedById = userId, CreatedAt = DateTime.UtcNow };
            db.Files.Add(file);
            await db.SaveChangesAsync();
            return file.Id;
        });
        await using var hub = await factory.ConnectAsync("/hubs/chat", client);

        await Assert.ThrowsAsync<HubException>(() => hub.InvokeAsync("SendMessage", chatId.ToString(), "Вот", null,
            new[] { new { fileId, displayName = "чужой" } }));

        // The refusal comes before anything is saved: the chat has no message at all.
        Assert.False(await factory.DbAsync(db => db.ChatMessages.AnyAsync(m => m.ChatId == chatId)));
    }

    [Fact]
    public async Task A_member_marks_messages_read_and_a_non_member_cannot_join_the_chat()
    {
        var (authorClient, authorId) = await factory.NewUserAsync();
        var (readerClient, readerId) = await factory.NewUserAsync();
        var (strangerClient, _) = await factory.NewUserAsync();
        // A Group chat with no related entity, whose only members are the author and the reader.
        var chatId = await NewChatAsync("Group", null, authorId, readerId);
        var messageId = await factory.DbAsync(async db =>
        {
            var message = new ChatMessage { Id = Guid.NewGuid(), ChatId = chatId, UserId = authorId, Content = "Прочти", SentAt = DateTime.UtcNow };
            db.ChatMessages.Add(message);
            await db.SaveChangesAsync();
            return message.Id;
        });
        await using var reader = await factory.ConnectAsync("/hubs/chat", readerClient);
        await using var stranger = await factory.ConnectAsync("/hubs/chat", strangerClient);

        await reader.InvokeAsync("JoinChat", chatId.ToString());
        await reader.InvokeAsync("MessagesRead", chatId.ToString(), new List<string> { messageId.ToString() });

        // The message's single IsRead flag is set by the reader's call.
        Assert.True(await factory.DbAsync(db => db.ChatMessages.Where(m => m.Id == messageId).Select(m => m.IsRead).SingleAsync()));
        // A user who is not a member cannot join, and the hub reports this as a HubException.
        await Assert.ThrowsAsync<HubException>(() => stranger.InvokeAsync("JoinChat", chatId.ToString()));
    }

    [Fact]
    public async Task A_group_chat_is_created_and_only_its_members_add_others_and_each_leaves_on_their_own()
    {
        var (owner, ownerId) = await factory.NewUserAsync();
        var (member, memberId) = await factory.NewUserAsync();
        var (outsider, outsiderId) = await factory.NewUserAsync();

        // memberId is listed twice and the owner once; the created chat still has two members, so
        // duplicates collapse.
        var created = await owner.PostAsJsonAsync("/api/v1/chats", new { name = "Группа", memberUserIds = new[] { memberId, memberId, ownerId } });

        created.EnsureSuccessStatusCode();
        var chat = await created.Content.ReadFromJsonAsync<JsonElement>();
        var chatId = chat.GetProperty("id").GetGuid();
        Assert.Equal("Group", chat.GetProperty("type").GetString());
        Assert.Equal(2, chat.GetProperty("members").GetArrayLength());
        var members = $"/api/v1/chats/{chatId}/members";
        // Only members may add others; a member may not remove someone else, even the chat's
        // creator may not, but each member may leave on their own.
        Assert.Equal(HttpStatusCode.Forbidden, (await outsider.PostAsJsonAsync(members, new { userId = outsiderId })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await member.PostAsJsonAsync(members, new { userId = outsiderId })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await owner.DeleteAsync($"{members}/{memberId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await outsider.DeleteAsync($"{members}/{outsiderId}")).StatusCode);
        // Sorted because the query gives no set order; owner and member remain after the outsider
        // leaves.
        var left = await factory.DbAsync(db => db.ChatMembers.Where(m => m.ChatId == chatId).Select(m => m.UserId).OrderBy(id => id).ToListAsync());
        Assert.Equal(new[] { ownerId, memberId }.Order(), left);
    }
}
