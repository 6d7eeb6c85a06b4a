using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BrameLor.Domain.Entities;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using TaskEntity = BrameLor.Domain.Entities.Task;

namespace BrameLor.Tests;

[Collection("server")]
public class ProjectTests(ServerFactory factory)
{
    private Task<long> AdminIdAsync() => factory.DbAsync(db => db.Users.Where(u => u.Email == ServerFactory.AdminEmail).Select(u => u.Id).SingleAsync());

    private Task<int> RoleIdAsync(string name) => factory.DbAsync(db => db.Roles.Where(r => r.Name == name).Select(r => r.Id).SingleAsync());

    /// <summary>A project arranged in the database, led by the manager, with members given by role name.</summary>
    private async Task<Guid> NewProjectAsync(long managerId, params (long UserId, string Role)[] members)
    {
        var roles = await factory.DbAsync(db => db.Roles.ToDictionaryAsync(r => r.Name, r => r.Id));
        return await factory.DbAsync(async db =>
        {
            var project = new Project { Id = Guid.NewGuid(), Name = "Проект " + Guid.NewGuid().ToString("N")[..6], ManagerId = managerId, CreatedAt = DateTime.UtcNow };
            foreach (var (userId, role) in members)
                project.Members.Add(new ProjectMember { UserId = userId, Role = role, RoleId = roles[role] });
            db.Projects.Add(project);
            await db.SaveChangesAsync();
            return project.Id;
        });
    }

    private Task AddTaskAsync(Guid projectId, long userId, long statusId, DateTime? deadline = null) => factory.DbAsync(db =>
    {
        var task = new TaskEntity
        {
            Id = Guid.NewGuid(), ProjectId = projectId, Title = "Задача", CreatedById = userId, AssigneeId = userId, StatusId = statusId, PriorityId = 1,
            ReadableId = "T-" + Guid.NewGuid().ToString("N")[..6], DeadlineAt = deadline, UpdatedAt = DateTime.UtcNow
        };
        db.Tasks.Add(task);
        db.TaskActivities.Add(new TaskActivity { Id = Guid.NewGuid(), TaskId = task.Id, UserId = userId, ActionType = "task_created", ChangeDescription = "создана", CreatedAt = DateTime.UtcNow });
        return db.SaveChangesAsync();
    });

    [Fact]
    public async Task Creating_a_project_makes_its_root_folder_and_the_creator_its_admin_member_and_a_rename_moves_the_folder()
    {
        var client = await factory.AdminAsync();
        var adminId = await AdminIdAsync();
        var name = "Новый " + Guid.NewGuid().ToString("N")[..6];

        var response = await client.PostAsJsonAsync("/api/projects", new { name, description = "Описание", priority = 1 });

        response.EnsureSuccessStatusCode();
        var projectId = await response.Content.ReadFromJsonAsync<Guid>();
        var project = await factory.DbAsync(db => db.Projects.Include(p => p.Members).SingleAsync(p => p.Id == projectId));
        Assert.Equal(adminId, project.ManagerId);
        var owner = Assert.Single(project.Members);
        Assert.Equal((adminId, "Owner", await RoleIdAsync("Админ")), (owner.UserId, owner.Role, owner.RoleId));
        Assert.True(await factory.DbAsync(db => db.VirtualFolders.AnyAsync(f => f.ProjectId == projectId && f.Path == "/" + name && f.ParentFolderId == null)));

        // Renaming the project moves its root folder.
        (await client.PutAsJsonAsync($"/api/projects/{projectId}", new { projectId, name = name + "-2", description = "Описание" })).EnsureSuccessStatusCode();
        Assert.Equal("/" + name + "-2", await factory.DbAsync(db => db.VirtualFolders.Where(f => f.ProjectId == projectId && f.ParentFolderId == null).Select(f => f.Path).SingleAsync()));
    }

    [Fact]
    public async Task Projects_are_listed_opened_edited_and_deleted()
    {
        var client = await factory.AdminAsync();
        var projectId = await NewProjectAsync(await AdminIdAsync());

        var listed = await client.GetFromJsonAsync<JsonElement>("/api/projects?isArchived=false");
        Assert.Contains(listed.EnumerateArray(), p => p.GetProperty("id").GetGuid() == projectId);
        (await client.PutAsJsonAsync($"/api/projects/{projectId}", new { projectId, name = "Переименован", description = "Новое" })).EnsureSuccessStatusCode();
        var opened = await client.GetFromJsonAsync<JsonElement>($"/api/projects/{projectId}");
        Assert.Equal(("Переименован", "Новое"), (opened.GetProperty("name").GetString(), opened.GetProperty("description").GetString()));

        (await client.DeleteAsync($"/api/projects/{projectId}")).EnsureSuccessStatusCode();

        Assert.True((await client.GetFromJsonAsync<JsonElement>($"/api/projects/{projectId}")).GetProperty("isArchived").GetBoolean());
        Assert.DoesNotContain((await client.GetFromJsonAsync<JsonElement>("/api/projects?isArchived=false")).EnumerateArray(), p => p.GetProperty("id").GetGuid() == projectId);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/projects/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task Only_administrators_archive_and_unarchive_a_project_and_not_twice()
    {
        var client = await factory.AdminAsync();
        var (managerClient, managerId) = await factory.NewUserAsync();
        var projectId = await NewProjectAsync(managerId);

        Assert.Equal(HttpStatusCode.Forbidden, (await managerClient.PostAsync($"/api/projects/{projectId}/archive", null)).StatusCode);
        (await client.PostAsync($"/api/projects/{projectId}/archive", null)).EnsureSuccessStatusCode();
        Assert.False((await client.PostAsync($"/api/projects/{projectId}/archive", null)).IsSuccessStatusCode);
        Assert.True(await factory.DbAsync(db => db.Projects.Where(p => p.Id == projectId).Select(p => p.IsArchived).SingleAsync()));

        (await client.PostAsync($"/api/projects/{projectId}/unarchive", null)).EnsureSuccessStatusCode();

        Assert.False(await factory.DbAsync(db => db.Projects.Where(p => p.Id == projectId).Select(p => p.IsArchived).SingleAsync()));
        Assert.False((await client.PostAsync($"/api/projects/{projectId}/unarchive", null)).IsSuccessStatusCode);
    }

    [Fact]
    public async Task The_summary_counts_a_project_s_tasks_and_the_timeline_shows_it_overdue()
    {
        var (client, userId) = await factory.NewUserAsync();
        var projectId = await NewProjectAsync(await AdminIdAsync(), (userId, "Гость"));
        await AddTaskAsync(projectId, userId, 4);
        await AddTaskAsync(projectId, userId, 2, DateTime.UtcNow.AddDays(-1));

        var summary = await client.GetFromJsonAsync<JsonElement>($"/api/projects/{projectId}/summary");
        var timeline = await client.GetFromJsonAsync<JsonElement>("/api/projects/timeline");

        var tasks = summary.GetProperty("taskSummary");
        Assert.Equal((2, 1, 1), (tasks.GetProperty("total").GetInt32(), tasks.GetProperty("completed").GetInt32(), tasks.GetProperty("inProgress").GetInt32()));
        Assert.Equal(2, summary.GetProperty("taskActivity").EnumerateArray().Last().GetProperty("activityCount").GetInt32());
        Assert.Equal("просрочен", timeline.EnumerateArray().Single().GetProperty("state").GetString());
    }

    [Fact]
    public async Task A_member_is_added_re_roled_and_removed_and_told_through_the_hub()
    {
        var client = await factory.AdminAsync();
        var (memberClient, memberId) = await factory.NewUserAsync();
        var projectId = await NewProjectAsync(await AdminIdAsync());
        await using var hub = await factory.ConnectAsync("/hubs/notifications", memberClient);
        var added = new TaskCompletionSource<Guid>();
        var removed = new TaskCompletionSource<Guid>();
        hub.On<Guid, string, string?>("OnProjectMemberAdded", (id, _, _) => added.TrySetResult(id));
        hub.On<Guid>("OnProjectMemberRemoved", id => removed.TrySetResult(id));
        var roles = await client.GetFromJsonAsync<JsonElement>($"/api/projects/{projectId}/members/roles");
        var guest = roles.EnumerateArray().Single(r => r.GetProperty("name").GetString() == "Гость").GetProperty("id").GetInt32();

        (await client.PostAsJsonAsync($"/api/projects/{projectId}/members", new { projectId, userId = memberId, role = "Гость", roleId = guest })).EnsureSuccessStatusCode();
        Assert.Equal(projectId, await added.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        (await client.PutAsJsonAsync($"/api/projects/{projectId}/members", new { projectId, userId = memberId, role = "Менеджер", roleId = await RoleIdAsync("Менеджер") })).EnsureSuccessStatusCode();
        var member = (await client.GetFromJsonAsync<JsonElement>($"/api/projects/{projectId}/members")).EnumerateArray().Single();
        Assert.Equal((memberId, "Менеджер"), (member.GetProperty("userId").GetInt64(), member.GetProperty("roleName").GetString()));

        var remove = new HttpRequestMessage(HttpMethod.Delete, $"/api/projects/{projectId}/members") { Content = JsonContent.Create(new { projectId, userId = memberId }) };
        (await client.SendAsync(remove)).EnsureSuccessStatusCode();

        Assert.Equal(projectId, await removed.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.Empty((await client.GetFromJsonAsync<JsonElement>($"/api/projects/{projectId}/members")).EnumerateArray());
    }

    [Fact]
    public async Task An_admin_member_is_demoted_while_the_creator_stays_the_project_admin()
    {
        var client = await factory.AdminAsync();
        var (_, memberId) = await factory.NewUserAsync();
        var projectId = await (await client.PostAsJsonAsync("/api/projects", new { name = "Проект " + Guid.NewGuid().ToString("N")[..6], description = "Описание", priority = 1 }))
            .Content.ReadFromJsonAsync<Guid>();
        (await client.PostAsJsonAsync($"/api/projects/{projectId}/members", new { projectId, userId = memberId, role = "Админ", roleId = await RoleIdAsync("Админ") })).EnsureSuccessStatusCode();

        var demote = await client.PutAsJsonAsync($"/api/projects/{projectId}/members", new { projectId, userId = memberId, role = "Менеджер", roleId = await RoleIdAsync("Менеджер") });

        Assert.Equal(HttpStatusCode.NoContent, demote.StatusCode);
    }

    [Fact]
    public async Task A_reading_member_may_not_edit_an_outsider_may_not_open_and_the_last_admin_stays()
    {
        var (readerClient, readerId) = await factory.NewUserAsync();
        var (outsiderClient, _) = await factory.NewUserAsync();
        var (adminClient, adminMemberId) = await factory.NewUserAsync();
        var projectId = await NewProjectAsync(await AdminIdAsync(), (readerId, "Гость"), (adminMemberId, "Админ"));

        (await readerClient.GetAsync($"/api/projects/{projectId}/members")).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.Forbidden, (await readerClient.PutAsJsonAsync($"/api/projects/{projectId}", new { name = "Нельзя" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await readerClient.GetAsync($"/api/projects/{projectId}/members/roles")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await outsiderClient.GetAsync($"/api/projects/{projectId}")).StatusCode);
        Assert.DoesNotContain((await outsiderClient.GetFromJsonAsync<JsonElement>("/api/projects")).EnumerateArray(), p => p.GetProperty("id").GetGuid() == projectId);

        var removeSelf = new HttpRequestMessage(HttpMethod.Delete, $"/api/projects/{projectId}/members") { Content = JsonContent.Create(new { userId = adminMemberId }) };
        Assert.False((await adminClient.SendAsync(removeSelf)).IsSuccessStatusCode);
        Assert.Equal(2, await factory.DbAsync(db => db.ProjectMembers.CountAsync(m => m.ProjectId == projectId)));
    }

    [Fact]
    public async Task The_project_manager_manages_members_without_membership_but_grants_no_admin_role()
    {
        var (managerClient, managerId) = await factory.NewUserAsync();
        var (_, otherId) = await factory.NewUserAsync();
        var projectId = await NewProjectAsync(managerId);

        (await managerClient.GetAsync($"/api/projects/{projectId}")).EnsureSuccessStatusCode();
        var roles = (await managerClient.GetFromJsonAsync<JsonElement>($"/api/projects/{projectId}/members/roles")).EnumerateArray().Select(r => r.GetProperty("name").GetString()).ToList();
        Assert.Contains("Гость", roles);
        Assert.DoesNotContain("Админ", roles);

        var admin = await managerClient.PostAsJsonAsync($"/api/projects/{projectId}/members", new { userId = otherId, role = "Админ", roleId = await RoleIdAsync("Админ") });
        Assert.Equal(HttpStatusCode.Forbidden, admin.StatusCode);
        (await managerClient.PostAsJsonAsync($"/api/projects/{projectId}/members", new { userId = otherId, role = "Гость", roleId = await RoleIdAsync("Гость") })).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task A_member_s_role_text_is_the_name_of_the_role_given_by_id()
    {
        var (managerClient, managerId) = await factory.NewUserAsync();
        var (_, otherId) = await factory.NewUserAsync();
        var (_, thirdId) = await factory.NewUserAsync();
        var projectId = await NewProjectAsync(managerId, (otherId, "Гость"));
        var guest = await RoleIdAsync("Гость");

        (await managerClient.PutAsJsonAsync($"/api/projects/{projectId}/members", new { userId = otherId, role = "Админ", roleId = guest })).EnsureSuccessStatusCode();
        (await managerClient.PostAsJsonAsync($"/api/projects/{projectId}/members", new { userId = thirdId, role = "Админ", roleId = guest })).EnsureSuccessStatusCode();

        var roles = await factory.DbAsync(db => db.ProjectMembers.Where(m => m.ProjectId == projectId).Select(m => m.Role).ToListAsync());
        Assert.Equal(["Гость", "Гость"], roles);
    }

    [Fact]
    public async Task Lookups_list_task_statuses_priorities_and_users()
    {
        var client = await factory.AdminAsync();

        var statuses = await client.GetFromJsonAsync<JsonElement>("/api/lookups/task-statuses");
        var priorities = await client.GetFromJsonAsync<JsonElement>("/api/lookups/priorities");
        var users = await client.GetFromJsonAsync<JsonElement>("/api/users");

        Assert.Contains(statuses.EnumerateArray(), s => s.GetProperty("id").GetInt64() == 4 && s.GetProperty("name").GetString() == "Завершена");
        Assert.Equal(4, priorities.GetArrayLength());
        Assert.Contains(users.EnumerateArray(), u => u.GetProperty("email").GetString() == ServerFactory.AdminEmail && u.GetProperty("isActive").GetBoolean());
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.CreateClient().GetAsync("/api/lookups/task-statuses")).StatusCode);
    }

    [Fact]
    public async Task The_home_dashboard_has_its_layout_and_project_statistics()
    {
        var client = await factory.AdminAsync();
        await NewProjectAsync(await AdminIdAsync());

        var layout = await client.GetFromJsonAsync<JsonElement>("/api/dashboard/layout");
        var statistics = await client.GetFromJsonAsync<JsonElement>("/api/dashboard/statistics");

        Assert.Contains(layout.GetProperty("widgets").EnumerateArray(), w => w.GetProperty("type").GetString() == "RecentProjects");
        Assert.True(statistics.GetProperty("totalProjects").GetInt32() >= 1);
        Assert.True(statistics.GetProperty("dailyProjectCounts").EnumerateArray().Last().GetInt32() >= 1);
    }

    [Fact]
    public async Task The_home_widgets_show_the_user_s_recent_projects_tasks_and_activity()
    {
        var (client, userId) = await factory.NewUserAsync();
        var projectId = await NewProjectAsync(userId);
        await AddTaskAsync(projectId, userId, 1);

        var recent = await client.GetFromJsonAsync<JsonElement>("/api/dashboard/widgets/recent-projects?count=5");
        var tasks = await client.GetFromJsonAsync<JsonElement>("/api/dashboard/widgets/task-list?count=5");
        var activity = await client.GetFromJsonAsync<JsonElement>("/api/dashboard/widgets/activity-stream?count=5");

        Assert.Equal(projectId, recent.EnumerateArray().Single().GetProperty("id").GetGuid());
        Assert.Equal("Новая", tasks.EnumerateArray().Single().GetProperty("statusName").GetString());
        Assert.Equal(projectId, activity.EnumerateArray().Single().GetProperty("projectId").GetGuid());
    }

    [Fact]
    public async Task A_project_s_dashboard_counts_its_tasks_by_stage_and_lists_its_team()
    {
        var client = await factory.AdminAsync();
        var (_, userId) = await factory.NewUserAsync();
        var projectId = await NewProjectAsync(userId);
        await AddTaskAsync(projectId, userId, 1);
        await AddTaskAsync(projectId, userId, 4);

        var overview = await client.GetFromJsonAsync<JsonElement>($"/api/dashboard/projects/{projectId}/overview");
        var summary = await client.GetFromJsonAsync<JsonElement>($"/api/dashboard/projects/{projectId}/tasks-summary");
        var team = await client.GetFromJsonAsync<JsonElement>($"/api/dashboard/projects/{projectId}/team-members");
        var list = await client.GetFromJsonAsync<JsonElement>($"/api/dashboard/projects/{projectId}/task-list?count=1");
        var timeline = await client.GetFromJsonAsync<JsonElement>($"/api/dashboard/projects/{projectId}/timeline");

        Assert.Equal(50, overview.GetProperty("done").GetProperty("percentage").GetDouble());
        Assert.Equal(1, summary.GetProperty("toDo").GetInt32());
        Assert.Equal(userId, team.EnumerateArray().Single().GetProperty("userId").GetInt64());
        Assert.Equal((1, 2), (list.GetArrayLength(), timeline.GetArrayLength()));
    }

    [Fact]
    public async Task A_project_s_timeline_dates_each_task_by_its_creation()
    {
        var client = await factory.AdminAsync();
        var projectId = await NewProjectAsync(await AdminIdAsync());
        var created = new DateTime(2025, 1, 15, 9, 30, 0, DateTimeKind.Utc);
        await factory.DbAsync(db =>
        {
            db.Tasks.Add(new TaskEntity { Id = Guid.NewGuid(), ProjectId = projectId, Title = "Старая", CreatedById = 1, StatusId = 1, PriorityId = 1, ReadableId = "T-" + Guid.NewGuid().ToString("N")[..6], CreatedAt = created, UpdatedAt = created });
            return db.SaveChangesAsync();
        });

        var timeline = await client.GetFromJsonAsync<JsonElement>($"/api/dashboard/projects/{projectId}/timeline");

        Assert.Equal(created, timeline.EnumerateArray().Single().GetProperty("timestamp").GetDateTime().ToUniversalTime());
    }
}
