using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BrameLor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Tests;

[Collection("server")]
public class AdminTests(ServerFactory factory)
{
    /// <summary>
    /// The blocked-user test must fail sign-in because of the block alone, so this has to be the
    /// password NewUserAsync gives its users.
    /// </summary>
    private const string UserPassword = "User#12345";

    /// <summary>
    /// SingleAsync throws when no user has this id, so a wrong id fails the test at once.
    /// </summary>
    private Task<string> EmailOfAsync(long userId) =>
        factory.DbAsync(db => db.Users.Where(u => u.Id == userId).Select(u => u.Email).SingleAsync());

    /// <summary>
    /// Roles are found by name because their ids come from the server; Single throws when no role
    /// or several roles have the name.
    /// </summary>
    private async Task<int> RoleIdAsync(HttpClient admin, string name) =>
        (await admin.GetFromJsonAsync<JsonElement>("/api/admin/roles")).EnumerateArray()
            .Single(r => r.GetProperty("name").GetString() == name).GetProperty("id").GetInt32();

    /// <summary>
    /// With no errorCode only the status is checked and the body is not read, so replies without a
    /// JSON body pass too.
    /// </summary>
    private static async Task AssertRefusedAsync(HttpResponseMessage response, HttpStatusCode status, string? errorCode = null)
    {
        Assert.Equal(status, response.StatusCode);
        if (errorCode != null)
            Assert.Equal(errorCode, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("errorCode").GetString());
    }

    [Fact]
    public async Task New_local_and_directory_users_are_refused_without_a_licence()
    {
        var admin = await factory.AdminAsync();

        await AssertRefusedAsync(await admin.PostAsJsonAsync("/api/admin/users",
            new { fullName = "Новый Пользователь", email = "new@bramelor.local", password = "Password#1" }), HttpStatusCode.ServiceUnavailable, "LICENSE_INVALID");
        await AssertRefusedAsync(await admin.PostAsJsonAsync("/api/admin/users/ad",
            new { adGuid = Guid.NewGuid(), fullName = "Иванов Иван", email = "ivanov@corp.local" }), HttpStatusCode.ServiceUnavailable, "LICENSE_INVALID");
        // The refusals must come before anything is stored: neither address may exist afterwards.
        Assert.False(await factory.DbAsync(db => db.Users.AnyAsync(u => u.Email == "new@bramelor.local" || u.Email == "ivanov@corp.local")));
    }

    [Fact]
    public async Task A_blocked_user_cannot_sign_in_and_unblocking_is_refused_without_a_licence()
    {
        var admin = await factory.AdminAsync();
        var (_, userId) = await factory.NewUserAsync();

        // Blocking works without a licence; only unblocking, below, is refused for the missing
        // licence.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsync($"/api/admin/users/{userId}/block", null)).StatusCode);

        var signIn = await factory.CreateClient().PostAsJsonAsync("/api/auth/login", new { email = await EmailOfAsync(userId), password = UserPassword });
        Assert.Equal(HttpStatusCode.Unauthorized, signIn.StatusCode);
        await AssertRefusedAsync(await admin.PostAsync($"/api/admin/users/{userId}/unblock", null), HttpStatusCode.ServiceUnavailable, "LICENSE_INVALID");
        // Id 1 is the signed-in administrator; blocking oneself answers 400, not the licence
        // error.
        await AssertRefusedAsync(await admin.PostAsync("/api/admin/users/1/block", null), HttpStatusCode.BadRequest); // oneself
    }

    [Fact]
    public async Task Assigned_roles_show_on_the_user()
    {
        var admin = await factory.AdminAsync();
        var (_, userId) = await factory.NewUserAsync();
        var manager = await RoleIdAsync(admin, "Менеджер");

        // The PUT replaces the role list: afterwards the user holds exactly this one role.
        var response = await admin.PutAsJsonAsync($"/api/admin/users/{userId}/roles", new { roleIds = new[] { manager } });

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        var user = await admin.GetFromJsonAsync<JsonElement>($"/api/admin/users/{userId}");
        Assert.Equal(["Менеджер"], user.GetProperty("roles").EnumerateArray().Select(r => r.GetProperty("name").GetString()));
    }

    [Fact]
    public async Task A_renamed_user_shows_the_new_name_and_email()
    {
        var admin = await factory.AdminAsync();
        var (_, userId) = await factory.NewUserAsync();
        // The user id in the address keeps it unique among tests that share one server and
        // database.
        var email = $"renamed{userId}@bramelor.local";

        // The spaces around the name are trimmed before saving, and an address another user
        // already holds is refused with 400.
        var response = await admin.PutAsJsonAsync($"/api/admin/users/{userId}/display-name", new { fullName = " Петров Пётр ", email });

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        var user = await admin.GetFromJsonAsync<JsonElement>($"/api/admin/users/{userId}");
        Assert.Equal("Петров Пётр", user.GetProperty("fullName").GetString());
        Assert.Equal(email, user.GetProperty("email").GetString());
        await AssertRefusedAsync(await admin.PutAsJsonAsync($"/api/admin/users/{userId}/display-name",
            new { fullName = "Петров", email = ServerFactory.AdminEmail }), HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task A_user_signs_in_with_the_password_an_administrator_set()
    {
        var admin = await factory.AdminAsync();
        var (_, userId) = await factory.NewUserAsync();

        var response = await admin.PutAsJsonAsync($"/api/admin/users/{userId}/password", new { newPassword = "Changed#123" });

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        await factory.SignInAsync(await EmailOfAsync(userId), "Changed#123");
        // A password as short as "short" breaks the password rule and answers 400.
        await AssertRefusedAsync(await admin.PutAsJsonAsync($"/api/admin/users/{userId}/password", new { newPassword = "short" }), HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task Roles_are_created_edited_and_deleted()
    {
        var admin = await factory.AdminAsync();

        var created = await (await admin.PostAsJsonAsync("/api/admin/roles", new { name = "Бухгалтер", permissionIds = Array.Empty<int>() }))
            .Content.ReadFromJsonAsync<JsonElement>();
        var id = created.GetProperty("id").GetInt32();
        // Creation takes permission ids but the edit takes permission names; the edit replaces
        // both the name and the permission list.
        var edited = await admin.PutAsJsonAsync($"/api/admin/roles/{id}", new { name = "Главный бухгалтер", permissions = new[] { "Просмотр задач" } });

        Assert.Equal(HttpStatusCode.NoContent, edited.StatusCode);
        var role = (await admin.GetFromJsonAsync<JsonElement>("/api/admin/roles")).EnumerateArray().Single(r => r.GetProperty("id").GetInt32() == id);
        Assert.Equal("Главный бухгалтер", role.GetProperty("name").GetString());
        Assert.Equal(["Просмотр задач"], role.GetProperty("permissions").EnumerateArray().Select(p => p.GetString()));
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/admin/roles/{id}")).StatusCode);
        Assert.DoesNotContain((await admin.GetFromJsonAsync<JsonElement>("/api/admin/roles")).EnumerateArray(), r => r.GetProperty("id").GetInt32() == id);
    }

    [Fact]
    public async Task A_role_refused_for_an_unknown_permission_is_not_saved_and_can_be_created_again()
    {
        var admin = await factory.AdminAsync();

        // No permission has id int.MaxValue, so creation answers 404; the failed create must leave
        // nothing behind, and the name stays free to use again.
        await AssertRefusedAsync(await admin.PostAsJsonAsync("/api/admin/roles", new { name = "Сметчик", permissionIds = new[] { int.MaxValue } }), HttpStatusCode.NotFound);

        Assert.DoesNotContain((await admin.GetFromJsonAsync<JsonElement>("/api/admin/roles")).EnumerateArray(), r => r.GetProperty("name").GetString() == "Сметчик");
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/api/admin/roles", new { name = "Сметчик", permissionIds = Array.Empty<int>() })).StatusCode);
    }

    [Fact]
    public async Task Protected_and_assigned_roles_refuse_deletion_and_the_admin_role_refuses_edits()
    {
        var admin = await factory.AdminAsync();
        // This gives the Гость role to a user, so its deletion is refused as an assigned role.
        await factory.NewUserAsync("Гость");

        await AssertRefusedAsync(await admin.DeleteAsync($"/api/admin/roles/{await RoleIdAsync(admin, "Менеджер")}"), HttpStatusCode.BadRequest);
        await AssertRefusedAsync(await admin.DeleteAsync($"/api/admin/roles/{await RoleIdAsync(admin, "Гость")}"), HttpStatusCode.BadRequest);
        // The administrator role refuses even a rename.
        await AssertRefusedAsync(await admin.PutAsJsonAsync($"/api/admin/roles/{await RoleIdAsync(admin, "Админ")}", new { name = "Root" }), HttpStatusCode.BadRequest);
        Assert.Contains((await admin.GetFromJsonAsync<JsonElement>("/api/admin/roles")).EnumerateArray(), r => r.GetProperty("name").GetString() == "Менеджер");
    }

    [Fact]
    public async Task A_group_gets_members_a_project_and_a_task_and_loses_them()
    {
        var admin = await factory.AdminAsync();
        var (_, userId) = await factory.NewUserAsync();
        var projectId = Guid.NewGuid();
        var taskId = Guid.NewGuid();
        // Project and task are written straight to the database; ManagerId and CreatedById 1 point
        // at the administrator, and StatusId and PriorityId 1 must match existing rows.
        await factory.DbAsync(async db =>
        {
            db.Projects.Add(new Project { Id = projectId, Name = "Проект группы", ManagerId = 1, CreatedAt = DateTime.UtcNow });
            db.Tasks.Add(new BrameLor.Domain.Entities.Task
            {
                Id = taskId, ProjectId = projectId, Title = "Задача группы", CreatedById = 1, StatusId = 1, PriorityId = 1, ReadableId = "G-1", UpdatedAt = DateTime.UtcNow
            });
            return await db.SaveChangesAsync();
        });
        var groupId = (await (await admin.PostAsJsonAsync("/api/admin/groups", new { name = "Отдел", description = "до" }))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        var group = $"/api/admin/groups/{groupId}";

        // These replies are not checked; the details read below prove each step.
        await admin.PutAsJsonAsync(group, new { name = "Отдел продаж", description = "после" });
        await admin.PostAsJsonAsync($"{group}/members", new { userId });
        await admin.PostAsJsonAsync($"{group}/projects", new { projectId, roleId = await RoleIdAsync(admin, "Менеджер") });
        await admin.PostAsJsonAsync($"{group}/tasks", new { taskId });

        var details = await admin.GetFromJsonAsync<JsonElement>(group);
        Assert.Equal("Отдел продаж", details.GetProperty("name").GetString());
        Assert.Equal(userId, details.GetProperty("members")[0].GetProperty("userId").GetInt64());
        Assert.Equal(["Проект группы"], details.GetProperty("projectAccess").EnumerateArray().Select(p => p.GetString()));
        Assert.Equal(["Задача группы"], details.GetProperty("taskAssignments").EnumerateArray().Select(p => p.GetString()));
        Assert.Equal(groupId, (await admin.GetFromJsonAsync<JsonElement>($"/api/admin/users/{userId}/groups"))[0].GetProperty("id").GetGuid());
        // A group that still has project access cannot be deleted.
        await AssertRefusedAsync(await admin.DeleteAsync(group), HttpStatusCode.BadRequest); // still used by a project

        await admin.DeleteAsync($"{group}/members/{userId}");
        await admin.DeleteAsync($"{group}/projects/{projectId}");
        await admin.DeleteAsync($"{group}/tasks/{taskId}");
        var listed = (await admin.GetFromJsonAsync<JsonElement>("/api/admin/groups")).EnumerateArray().Single(g => g.GetProperty("id").GetGuid() == groupId);
        // Only once the member, project and task are all removed do the counts reach zero and
        // deletion succeed.
        Assert.Equal((0, 0, 0), (listed.GetProperty("memberCount").GetInt32(), listed.GetProperty("projectCount").GetInt32(), listed.GetProperty("taskCount").GetInt32()));
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync(group)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync(group)).StatusCode);
    }

    [Fact]
    public async Task Global_settings_are_read_and_updated()
    {
        var admin = await factory.AdminAsync();
        await factory.DbAsync(db =>
        {
            // Only known keys can be updated, as the 404 for "Unknown" shows, so the key is stored
            // first.
            db.GlobalSettings.Add(new GlobalSetting { Key = "Support:Email", Value = "old@bramelor.local", UpdatedAt = DateTime.UtcNow });
            return db.SaveChangesAsync();
        });

        var response = await admin.PutAsJsonAsync("/api/admin/settings", new { settings = new Dictionary<string, string> { ["Support:Email"] = "help@bramelor.local" } });

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        var settings = await admin.GetFromJsonAsync<JsonElement>("/api/admin/settings");
        Assert.Equal("help@bramelor.local", settings.GetProperty("Support:Email").GetProperty("value").GetString());
        await AssertRefusedAsync(await admin.PutAsJsonAsync("/api/admin/settings", new { settings = new Dictionary<string, string> { ["Unknown"] = "1" } }), HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Audit_logs_are_filtered()
    {
        var admin = await factory.AdminAsync();
        // The reply is not checked; at least one CreateRole entry by user 1 must exist, and
        // earlier tests may have added more, hence ">= 1".
        await admin.PostAsJsonAsync("/api/admin/roles", new { name = "Аудитор" });

        var page = await admin.GetFromJsonAsync<JsonElement>("/api/admin/audit-logs?action=CreateRole&entityType=Role&userId=1&pageSize=5");

        Assert.True(page.GetProperty("totalCount").GetInt32() >= 1);
        var entry = page.GetProperty("items")[0];
        Assert.Equal("CreateRole", entry.GetProperty("action").GetString());
        Assert.Equal(1, entry.GetProperty("userId").GetInt64());
        // A start one hour ahead matches no entry; "O" writes the time in round-trip ISO 8601
        // form.
        var later = await admin.GetFromJsonAsync<JsonElement>($"/api/admin/audit-logs?action=CreateRole&from={DateTime.UtcNow.AddHours(1):O}");
        Assert.Equal(0, later.GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task The_system_dashboard_counts_and_reports_the_services()
    {
        var admin = await factory.AdminAsync();

        var dashboard = await admin.GetFromJsonAsync<JsonElement>("/api/admin/dashboard");

        // Tests in one xUnit collection do not run in parallel, so no other test adds users
        // between the two counts.
        Assert.Equal(await factory.DbAsync(db => db.Users.CountAsync()), dashboard.GetProperty("totalUsers").GetInt32());
        Assert.True(dashboard.GetProperty("hangfireAvailable").GetBoolean());
        Assert.Equal(JsonValueKind.Array, dashboard.GetProperty("hangfireRecurringJobs").ValueKind);
        // 256 * 1024 * 1024 = 268,435,456 bytes, that is 256 MiB.
        Assert.Equal(256L * 1024 * 1024, dashboard.GetProperty("l3CacheLimitBytes").GetInt64());
    }

    [Fact]
    public async Task Non_administrators_are_refused_by_the_route_and_directors_where_the_handlers_check()
    {
        var (user, plainId) = await factory.NewUserAsync();
        var (director, _) = await factory.NewUserAsync("Директор");
        var (_, otherDirectorId) = await factory.NewUserAsync("Директор");

        // The route refuses a plain user with 403 and no error code; a director passes the route,
        // is refused by the handler with FORBIDDEN for another director or the administrator, but
        // may block a plain user.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/api/admin/roles")).StatusCode);
        await AssertRefusedAsync(await director.PostAsync($"/api/admin/users/{otherDirectorId}/block", null), HttpStatusCode.Forbidden, "FORBIDDEN");
        await AssertRefusedAsync(await director.PostAsync("/api/admin/users/1/block", null), HttpStatusCode.Forbidden, "FORBIDDEN");
        Assert.Equal(HttpStatusCode.NoContent, (await director.PostAsync($"/api/admin/users/{plainId}/block", null)).StatusCode);
    }
}
