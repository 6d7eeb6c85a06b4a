using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BrameLor.Domain.Entities;
using BrameLor.WebApi.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using FileEntity = BrameLor.Domain.Entities.File;

namespace BrameLor.Tests;

[Collection("server")]
public class TaskTests(ServerFactory factory)
{
    /// <summary>A creator and an assignee who are members of a new project, an auditor who is not, and an outsider.</summary>
    private sealed record People(Guid ProjectId, (HttpClient Client, long Id) Creator, (HttpClient Client, long Id) Assignee,
        (HttpClient Client, long Id) Auditor, HttpClient Outsider);

    private async Task<People> ArrangeAsync()
    {
        var creator = await factory.NewUserAsync();
        var assignee = await factory.NewUserAsync();
        var auditor = await factory.NewUserAsync();
        var (outsider, _) = await factory.NewUserAsync();
        var projectId = Guid.NewGuid();
        await factory.DbAsync(async db =>
        {
            var roleId = (await db.Roles.FirstAsync(r => r.Name == "Пользователь АД")).Id;
            db.Projects.Add(new Project { Id = projectId, Name = "Дом на набережной", ManagerId = creator.UserId, CreatedAt = DateTime.UtcNow });
            foreach (var userId in new[] { creator.UserId, assignee.UserId })
                db.ProjectMembers.Add(new ProjectMember { ProjectId = projectId, UserId = userId, Role = "Участник", RoleId = roleId });
            return await db.SaveChangesAsync();
        });
        return new People(projectId, creator, assignee, auditor, outsider);
    }

    private static async Task<JsonElement> CreateTaskAsync(People p, DateTime? deadlineAt = null)
    {
        var response = await p.Creator.Client.PostAsJsonAsync("/api/tasks", new
        {
            projectId = p.ProjectId, title = "Обмерный план", description = "Первый этаж", statusId = 1, priorityId = 2, deadlineAt,
            assigneeIds = new[] { p.Assignee.Id }, auditorIds = new[] { p.Auditor.Id }
        });
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private Task<int> NotificationsAsync(long userId, string type, Guid taskId) =>
        factory.DbAsync(db => db.Notifications.CountAsync(n => n.UserId == userId && n.Type == type && n.EntityId == taskId));

    private static async Task<JsonElement> GetJsonAsync(HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private static IEnumerable<Guid> Ids(JsonElement list) => list.EnumerateArray().Select(t => t.GetProperty("id").GetGuid());

    [Fact]
    public async Task A_created_task_reaches_its_assignee_and_the_project_my_tasks_timeline_and_statistics_lists()
    {
        var p = await ArrangeAsync();

        var task = await CreateTaskAsync(p, DateTime.UtcNow.AddDays(5));

        var taskId = task.GetProperty("id").GetGuid();
        Assert.Equal(p.Assignee.Id, task.GetProperty("assigneeIds")[0].GetInt64());
        Assert.Equal(p.Auditor.Id, task.GetProperty("auditorIds")[0].GetInt64());
        Assert.True(task.GetProperty("canDelete").GetBoolean());
        Assert.Equal(1, await NotificationsAsync(p.Assignee.Id, "TaskAssigned", taskId));
        Assert.Contains(taskId, Ids(await GetJsonAsync(p.Creator.Client, $"/api/tasks/project/{p.ProjectId}")));
        Assert.Contains(taskId, Ids(await GetJsonAsync(p.Auditor.Client, $"/api/tasks/project/{p.ProjectId}")));
        Assert.Contains(taskId, Ids(await GetJsonAsync(p.Assignee.Client, "/api/tasks/my")));
        Assert.Contains(taskId, Ids(await GetJsonAsync(p.Auditor.Client, "/api/tasks/my/timeline")));
        Assert.Equal(1, (await GetJsonAsync(p.Creator.Client, "/api/tasks/statistics")).GetProperty("totalTasks").GetInt32());
        Assert.True((await GetJsonAsync(p.Assignee.Client, $"/api/tasks/{taskId}/active")).GetBoolean());
        Assert.False((await GetJsonAsync(p.Creator.Client, $"/api/tasks/{taskId}/active")).GetBoolean());
    }

    [Fact]
    public async Task The_assignee_opens_and_completes_the_task_and_the_creator_edits_it_and_undoes_the_completion()
    {
        var p = await ArrangeAsync();
        var taskId = (await CreateTaskAsync(p)).GetProperty("id").GetGuid();

        var opened = await (await p.Assignee.Client.PostAsync($"/api/tasks/{taskId}/opened", null)).Content.ReadFromJsonAsync<JsonElement>();
        var edit = await p.Creator.Client.PutAsJsonAsync($"/api/tasks/{taskId}", new
        {
            id = taskId, title = "Обмерный план, ред. 2", description = "Первый этаж", statusId = 3, priorityId = 3
        });

        Assert.Equal(2, opened.GetProperty("statusId").GetInt64());
        Assert.NotEqual(JsonValueKind.Null, opened.GetProperty("assigneeProgress")[0].GetProperty("startedAt").ValueKind);
        Assert.Equal(HttpStatusCode.NoContent, edit.StatusCode);
        Assert.Equal(1, await NotificationsAsync(p.Assignee.Id, "TaskFieldChanged", taskId));
        Assert.Equal(1, await NotificationsAsync(p.Assignee.Id, "TaskStatusChanged", taskId));

        var completed = await (await p.Assignee.Client.PutAsJsonAsync($"/api/tasks/{taskId}/completion", new { isCompleted = true })).Content.ReadFromJsonAsync<JsonElement>();
        var undone = await p.Creator.Client.PutAsJsonAsync($"/api/tasks/{taskId}/assignees/{p.Assignee.Id}/completion", new { isCompleted = false });

        Assert.NotEqual(JsonValueKind.Null, completed.GetProperty("assigneeProgress")[0].GetProperty("completedAt").ValueKind);
        undone.EnsureSuccessStatusCode();
        var task = await GetJsonAsync(p.Creator.Client, $"/api/tasks/{taskId}");
        Assert.Equal("Обмерный план, ред. 2", task.GetProperty("title").GetString());
        Assert.Equal(JsonValueKind.Null, task.GetProperty("assigneeProgress")[0].GetProperty("completedAt").ValueKind);
    }

    [Fact]
    public async Task An_assignee_held_only_in_the_single_assignee_field_is_removed_by_an_edit()
    {
        var p = await ArrangeAsync();
        var taskId = (await CreateTaskAsync(p)).GetProperty("id").GetGuid();
        await factory.DbAsync(db => db.TaskAssignees.Where(a => a.TaskId == taskId).ExecuteDeleteAsync());

        var edit = await p.Creator.Client.PutAsJsonAsync($"/api/tasks/{taskId}", new
        {
            id = taskId, title = "Обмерный план", description = "Первый этаж", statusId = 1, priorityId = 2, assigneeIds = Array.Empty<long>()
        });

        Assert.Equal(HttpStatusCode.NoContent, edit.StatusCode);
        Assert.Empty((await GetJsonAsync(p.Creator.Client, $"/api/tasks/{taskId}")).GetProperty("assigneeIds").EnumerateArray());
    }

    [Fact]
    public async Task An_auditor_may_view_but_not_edit_an_outsider_may_do_neither_and_the_creator_deletes()
    {
        var p = await ArrangeAsync();
        var taskId = (await CreateTaskAsync(p)).GetProperty("id").GetGuid();
        var edit = new { id = taskId, title = "Чужая правка", description = "", statusId = 1, priorityId = 2 };

        Assert.Equal(HttpStatusCode.OK, (await p.Auditor.Client.GetAsync($"/api/tasks/{taskId}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await p.Auditor.Client.PutAsJsonAsync($"/api/tasks/{taskId}", edit)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await p.Outsider.GetAsync($"/api/tasks/{taskId}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await p.Outsider.GetAsync($"/api/tasks/project/{p.ProjectId}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await p.Outsider.PostAsJsonAsync($"/api/tasks/{taskId}/comments", new { taskId, content = "Я тут" })).StatusCode);
        Assert.False((await GetJsonAsync(p.Outsider, $"/api/tasks/{taskId}/active")).GetBoolean());

        Assert.Equal(HttpStatusCode.NoContent, (await p.Creator.Client.DeleteAsync($"/api/tasks/{taskId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await p.Creator.Client.GetAsync($"/api/tasks/{taskId}")).StatusCode);
    }

    [Fact]
    public async Task A_project_file_is_attached_found_by_name_counted_unread_until_viewed_and_detached()
    {
        var p = await ArrangeAsync();
        var taskId = (await CreateTaskAsync(p)).GetProperty("id").GetGuid();
        var fileId = Guid.NewGuid();
        var fileName = $"План-{fileId:N}.dwg";
        await factory.DbAsync(db =>
        {
            db.Files.Add(new FileEntity { Id = fileId, Name = fileName, Path = $"/Дом/{fileName}", ProjectId = p.ProjectId, CreatedById = p.Creator.Id, CreatedAt = DateTime.UtcNow });
            return db.SaveChangesAsync();
        });
        var counters = async () => (await (await p.Assignee.Client.PostAsJsonAsync("/api/tasks/unread-counters", new { taskIds = new[] { taskId } }))
            .Content.ReadFromJsonAsync<JsonElement>())[0];

        var attach = await p.Creator.Client.PostAsJsonAsync($"/api/tasks/{taskId}/files", new { fileId, attachmentType = "Attachment", description = "Обмеры", isRequired = true });
        var again = await p.Creator.Client.PostAsJsonAsync($"/api/tasks/{taskId}/files", new { fileId });

        attach.EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        Assert.Equal(1, await NotificationsAsync(p.Assignee.Id, "TaskFileAttached", taskId));
        Assert.Equal(fileName, (await GetJsonAsync(p.Assignee.Client, $"/api/tasks/{taskId}/files"))[0].GetProperty("fileName").GetString());
        Assert.Equal(taskId, (await GetJsonAsync(p.Assignee.Client, $"/api/tasks/by-file?name={Uri.EscapeDataString(fileName)}&hasExtension=true"))[0].GetProperty("taskId").GetGuid());
        Assert.Empty((await GetJsonAsync(p.Outsider, $"/api/tasks/by-file?name={Uri.EscapeDataString(fileName)}&hasExtension=true")).EnumerateArray());
        Assert.Equal(1, (await counters()).GetProperty("unreadFilesCount").GetInt32());
        Assert.Equal(HttpStatusCode.NoContent, (await p.Assignee.Client.PostAsJsonAsync($"/api/tasks/{taskId}/viewed", new { section = 2 })).StatusCode);
        var viewed = await counters();
        Assert.Equal(1, viewed.GetProperty("totalFilesCount").GetInt32());
        Assert.Equal(0, viewed.GetProperty("unreadFilesCount").GetInt32());
        Assert.Empty((await (await p.Outsider.PostAsJsonAsync("/api/tasks/unread-counters", new { taskIds = new[] { taskId } })).Content.ReadFromJsonAsync<JsonElement>()).EnumerateArray());

        Assert.Equal(HttpStatusCode.NoContent, (await p.Creator.Client.DeleteAsync($"/api/tasks/{taskId}/files/{fileId}")).StatusCode);
        Assert.Empty((await GetJsonAsync(p.Assignee.Client, $"/api/tasks/{taskId}/files")).EnumerateArray());
    }

    [Fact]
    public async Task A_checklist_is_created_renamed_its_item_checked_and_both_deleted_with_the_assignee_notified()
    {
        var p = await ArrangeAsync();
        var taskId = (await CreateTaskAsync(p)).GetProperty("id").GetGuid();
        var client = p.Creator.Client;

        var checklistId = await (await client.PostAsJsonAsync("/api/checklists", new { taskId, title = "Замеры" })).Content.ReadFromJsonAsync<Guid>();
        (await client.PutAsJsonAsync($"/api/checklists/{checklistId}", new { id = checklistId, title = "Замеры, этаж 1" })).EnsureSuccessStatusCode();
        var itemId = await (await client.PostAsJsonAsync("/api/checklist-items", new { checklistId, text = "Кухня" })).Content.ReadFromJsonAsync<Guid>();
        (await client.PutAsJsonAsync($"/api/checklist-items/{itemId}", new { checklistId, id = itemId, text = "Кухня", isCompleted = true })).EnsureSuccessStatusCode();

        var checklist = await GetJsonAsync(client, $"/api/checklists/{checklistId}");
        Assert.Equal("Замеры, этаж 1", checklist.GetProperty("title").GetString());
        Assert.True(checklist.GetProperty("items")[0].GetProperty("isCompleted").GetBoolean());
        Assert.Equal(checklistId, (await GetJsonAsync(client, $"/api/tasks/{taskId}/checklists"))[0].GetProperty("id").GetGuid());
        Assert.True(await NotificationsAsync(p.Assignee.Id, "TaskChecklistChanged", taskId) > 0);
        var counters = (await (await p.Assignee.Client.PostAsJsonAsync("/api/tasks/unread-counters", new { taskIds = new[] { taskId } })).Content.ReadFromJsonAsync<JsonElement>())[0];
        Assert.Equal(1, counters.GetProperty("checklistCompletedItemsCount").GetInt32());

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/checklist-items/{itemId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/api/checklist-items/{itemId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/checklists/{checklistId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/checklists/{checklistId}")).StatusCode);
    }

    [Fact]
    public async Task A_comment_with_a_mention_notifies_the_mentioned_user_and_is_edited_reacted_to_and_deleted()
    {
        var p = await ArrangeAsync();
        var taskId = (await CreateTaskAsync(p)).GetProperty("id").GetGuid();
        var login = $"petrov{Guid.NewGuid():N}";
        var mentionedId = await factory.DbAsync(async db =>
        {
            var user = new User { Email = $"{login}@corp.local", FullName = "Петров", UserSource = "ad", IsActive = true, IsActivated = true, CreatedAt = DateTime.UtcNow };
            db.Users.Add(user);
            await db.SaveChangesAsync();
            return user.Id;
        });
        var comments = $"/api/tasks/{taskId}/comments";

        var created = await p.Auditor.Client.PostAsJsonAsync(comments, new { taskId, content = $"Проверьте размеры, @{login}", parentCommentId = (Guid?)null });

        var commentId = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        Assert.Equal(1, await NotificationsAsync(mentionedId, "UserMentionedInComment", taskId));
        Assert.Equal(1, await NotificationsAsync(p.Assignee.Id, "TaskCommentAdded", taskId));
        Assert.Equal(1, (await (await p.Assignee.Client.PostAsJsonAsync("/api/tasks/unread-counters", new { taskIds = new[] { taskId } }))
            .Content.ReadFromJsonAsync<JsonElement>())[0].GetProperty("unreadCommentsCount").GetInt32());
        Assert.Equal(HttpStatusCode.NoContent, (await p.Auditor.Client.PutAsJsonAsync($"{comments}/{commentId}", new { commentId, content = "Проверьте размеры кухни" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await p.Assignee.Client.PostAsJsonAsync($"{comments}/{commentId}/reactions", new { reactionType = "👍" })).StatusCode);
        var comment = await GetJsonAsync(p.Creator.Client, $"{comments}/{commentId}");
        Assert.True(comment.GetProperty("isEdited").GetBoolean());
        Assert.Equal("👍", comment.GetProperty("reactions")[0].GetProperty("reactionType").GetString());
        Assert.Equal(HttpStatusCode.NoContent, (await p.Assignee.Client.DeleteAsync($"{comments}/{commentId}/reactions/👍")).StatusCode);
        Assert.Empty((await GetJsonAsync(p.Creator.Client, $"{comments}?limit=50&offset=0&includeReplies=True"))[0].GetProperty("reactions").EnumerateArray());
        Assert.Equal(HttpStatusCode.NoContent, (await p.Auditor.Client.DeleteAsync($"{comments}/{commentId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await p.Creator.Client.GetAsync($"{comments}/{commentId}")).StatusCode);
    }

    [Fact]
    public async Task An_outsider_reads_neither_a_comment_by_its_id_nor_the_files_nor_the_checklists_of_a_task()
    {
        var p = await ArrangeAsync();
        var taskId = (await CreateTaskAsync(p)).GetProperty("id").GetGuid();
        var comments = $"/api/tasks/{taskId}/comments";
        var commentId = (await (await p.Creator.Client.PostAsJsonAsync(comments, new { taskId, content = "Размеры кухни" }))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();

        Assert.Equal(HttpStatusCode.OK, (await p.Auditor.Client.GetAsync($"{comments}/{commentId}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await p.Outsider.GetAsync($"{comments}/{commentId}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await p.Auditor.Client.GetAsync($"/api/tasks/{taskId}/files")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await p.Outsider.GetAsync($"/api/tasks/{taskId}/files")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await p.Auditor.Client.GetAsync($"/api/tasks/{taskId}/checklists")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await p.Outsider.GetAsync($"/api/tasks/{taskId}/checklists")).StatusCode);
    }

    [Fact]
    public async Task A_task_created_after_a_deletion_or_at_the_same_time_as_others_gets_a_number_no_other_task_has()
    {
        var p = await ArrangeAsync();
        var firstId = (await CreateTaskAsync(p)).GetProperty("id").GetGuid();
        await CreateTaskAsync(p);
        Assert.Equal(HttpStatusCode.NoContent, (await p.Creator.Client.DeleteAsync($"/api/tasks/{firstId}")).StatusCode);

        await CreateTaskAsync(p);
        await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => CreateTaskAsync(p)));

        var readableIds = (await GetJsonAsync(p.Creator.Client, $"/api/tasks/project/{p.ProjectId}")).EnumerateArray()
            .Select(t => t.GetProperty("readableId").GetString()).ToList();
        Assert.Equal(6, readableIds.Distinct().Count());
    }

    [Fact]
    public async Task Deadline_reminders_reach_each_person_of_a_due_task_once_however_often_the_job_runs()
    {
        var admin = await factory.AdminAsync();
        var p = await ArrangeAsync();
        var dueId = (await CreateTaskAsync(p, DateTime.UtcNow.AddDays(1))).GetProperty("id").GetGuid();
        var laterId = (await CreateTaskAsync(p, DateTime.UtcNow.AddDays(10))).GetProperty("id").GetGuid();

        Assert.Equal(HttpStatusCode.Forbidden, (await p.Creator.Client.PostAsync("/api/admin/deadline-reminders/run", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsync("/api/admin/deadline-reminders/run", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsync("/api/admin/deadline-reminders/run", null)).StatusCode);

        foreach (var userId in new[] { p.Creator.Id, p.Assignee.Id, p.Auditor.Id })
        {
            Assert.Equal(1, await NotificationsAsync(userId, "DeadlineApproaching", dueId));
            Assert.Equal(0, await NotificationsAsync(userId, "DeadlineApproaching", laterId));
        }
        Assert.Equal(3, await factory.DbAsync(db => db.TaskDeadlineReminderLogs.CountAsync(l => l.TaskId == dueId)));
    }

    [Fact]
    public async Task The_scheduled_run_reminds_a_task_in_the_slot_of_its_creation_hour_and_not_at_night()
    {
        var p = await ArrangeAsync();
        var taskId = (await CreateTaskAsync(p, new DateTime(2031, 3, 11, 10, 0, 0, DateTimeKind.Utc))).GetProperty("id").GetGuid();
        await factory.DbAsync(db => db.Tasks.Where(t => t.Id == taskId)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.CreatedAt, new DateTime(2031, 3, 1, 14, 30, 0, DateTimeKind.Utc))));

        async Task<int> RunAtAsync(int hour)
        {
            using var scope = factory.Services.CreateScope();
            var job = ActivatorUtilities.CreateInstance<TaskDeadlineReminderJobService>(scope.ServiceProvider, new FixedClock(new DateTime(2031, 3, 10, hour, 0, 0, DateTimeKind.Utc)));
            await job.ProcessScanSlotAsync(CancellationToken.None);
            return await NotificationsAsync(p.Assignee.Id, "DeadlineApproaching", taskId);
        }

        Assert.Equal(0, await RunAtAsync(9));
        Assert.Equal(0, await RunAtAsync(21));
        Assert.Equal(1, await RunAtAsync(13));
    }

    private sealed class FixedClock(DateTime utcNow) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => utcNow;

        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    }
}
