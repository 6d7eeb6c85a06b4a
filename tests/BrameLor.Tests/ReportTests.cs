using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using BrameLor.Domain.Entities;
using BrameLor.WebApi.Services;
using Hangfire;
using Hangfire.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BrameLor.Tests;

[Collection("server")]
public class ReportTests(ServerFactory factory)
{
    private const string ProjectsConfig = """{"dataSource":"Projects","fields":["ProjectName","TotalTasks","CompletedTasks"]}""";

    private static async Task<JsonElement> JsonAsync(Task<HttpResponseMessage> call, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await call;
        Assert.Equal(expected, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private static Guid Id(JsonElement e) => e.GetProperty("id").GetGuid();

    /// <summary>A project with one completed and one running task, both the admin's.</summary>
    private async Task<string> ArrangeProjectAsync()
    {
        var name = $"Проект {Guid.NewGuid():N}";
        await factory.DbAsync(async db =>
        {
            var admin = await db.Users.FirstAsync(u => u.Email == ServerFactory.AdminEmail);
            var project = new Project { Id = Guid.NewGuid(), Name = name, ManagerId = admin.Id, CreatedAt = DateTime.UtcNow };
            foreach (var status in new long[] { 4, 2 })
                project.Tasks.Add(new BrameLor.Domain.Entities.Task
                {
                    Id = Guid.NewGuid(), Title = "Задача", ReadableId = name, StatusId = status, PriorityId = 1,
                    CreatedById = admin.Id, AssigneeId = admin.Id, UpdatedAt = DateTime.UtcNow
                });
            db.Projects.Add(project);
            return await db.SaveChangesAsync();
        });
        return name;
    }

    private string? JobCron(Guid scheduledReportId)
    {
        using var connection = factory.Services.GetRequiredService<JobStorage>().GetConnection();
        return connection.GetRecurringJobs().FirstOrDefault(j => j.Id == ScheduledReportJobService.JobId(scheduledReportId))?.Cron;
    }

    [Fact]
    public async Task A_template_is_created_edited_listed_and_deleted()
    {
        var client = await factory.AdminAsync();

        var created = await JsonAsync(client.PostAsJsonAsync("api/reports/templates", new { name = "Проекты", config = ProjectsConfig, ownerId = 1, isShared = false }));
        var updated = await JsonAsync(client.PutAsJsonAsync($"api/reports/templates/{Id(created)}", new { name = "Все проекты", config = ProjectsConfig, isShared = true }));
        var list = await JsonAsync(client.GetAsync("api/reports/templates?userId=1"));

        Assert.Equal("Все проекты", updated.GetProperty("name").GetString());
        Assert.True(updated.GetProperty("isShared").GetBoolean());
        Assert.Contains(list.EnumerateArray(), t => Id(t) == Id(created));
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"api/reports/templates/{Id(created)}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/reports/templates/{Id(created)}")).StatusCode);
    }

    [Fact]
    public async Task A_generated_report_is_in_the_history_and_exports_to_xlsx_pdf_and_csv()
    {
        var client = await factory.AdminAsync();
        var projectName = await ArrangeProjectAsync();
        var template = await JsonAsync(client.PostAsJsonAsync("api/reports/templates", new { name = "Экспорт", config = ProjectsConfig, isShared = false }));

        var report = await JsonAsync(client.PostAsJsonAsync("api/reports/generate",
            new { templateId = Id(template), generatedBy = 1, parameters = new { from = "2020-01-01" }, exportFormat = "json" }));

        Assert.Equal("Completed", report.GetProperty("status").GetString());
        // The seeded completed status (id 4) counts as completed.
        var row = report.GetProperty("data").GetProperty("data").EnumerateArray().Single(r => r.GetProperty("name").GetString() == projectName);
        Assert.Equal(1, row.GetProperty("completedTasks").GetInt32());
        var history = await JsonAsync(client.GetAsync("api/reports/history?userId=1"));
        Assert.Contains("2020-01-01", history.EnumerateArray().Single(r => Id(r) == Id(report)).GetProperty("parameters").GetString());

        var export = (string format) => client.PostAsync($"api/reports/{Id(report)}/export?format={format}", null);
        var xlsx = await (await export("excel")).Content.ReadAsByteArrayAsync();
        using (var zip = new ZipArchive(new MemoryStream(xlsx)))
            Assert.NotNull(zip.GetEntry("xl/worksheets/sheet1.xml"));
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString((await (await export("pdf")).Content.ReadAsByteArrayAsync())[..4]));
        var csv = await (await export("csv")).Content.ReadAsStringAsync();
        Assert.StartsWith("name,totalTasks,completedTasks", csv.TrimStart('\uFEFF'));
        Assert.Contains(projectName + ",2,1", csv);
        Assert.Equal(HttpStatusCode.BadRequest, (await export("doc")).StatusCode);

        // The history keeps the report, and the last export's path, once its template is gone.
        await client.DeleteAsync($"api/reports/templates/{Id(template)}");
        var kept = (await JsonAsync(client.GetAsync("api/reports/history"))).EnumerateArray().Single(r => Id(r) == Id(report));
        Assert.EndsWith(".csv", kept.GetProperty("filePath").GetString());
        Assert.Equal(JsonValueKind.Null, kept.GetProperty("templateId").ValueKind);
    }

    [Fact]
    public async Task A_dashboard_is_renamed_and_its_widgets_added_moved_read_and_removed()
    {
        var client = await factory.AdminAsync();
        await ArrangeProjectAsync();
        var dashboard = await JsonAsync(client.PostAsJsonAsync("api/dashboards", new { name = "Мой", ownerId = 1 }));
        var url = $"api/dashboards/{Id(dashboard)}";

        Assert.Equal("Сводка", (await JsonAsync(client.PutAsJsonAsync(url, new { name = "Сводка" }))).GetProperty("name").GetString());
        var data = new Dictionary<string, JsonElement>();
        foreach (var type in new[] { "Chart", "Table", "Metric", "PieChart", "LineChart" })
        {
            var widget = await JsonAsync(client.PostAsJsonAsync($"{url}/widgets", new { type, config = $$"""{"type":"{{type}}","dataSource":"TimeLogEntries"}""", position = "0,0,2,2" }));
            var read = await JsonAsync(client.GetAsync($"{url}/widgets/{Id(widget)}/data"));
            Assert.NotEqual(default, read.GetProperty("updatedAt").GetDateTime());
            data[type] = read.GetProperty("data");
        }
        Assert.Contains(TaskStatusNames.Completed, data["Chart"].GetProperty("labels").EnumerateArray().Select(l => l.GetString()));
        Assert.True(data["Metric"].GetProperty("value").GetInt32() >= 2);
        Assert.True(data["Table"].GetProperty("rows").GetArrayLength() >= 2);

        var widgets = (await JsonAsync(client.GetAsync(url))).GetProperty("widgets").EnumerateArray().ToList();
        var moved = await JsonAsync(client.PutAsJsonAsync($"{url}/widgets/{Id(widgets[0])}", new { type = "Table", config = "{}", position = "2,1,4,3" }));
        Assert.Equal("2,1,4,3", moved.GetProperty("position").GetString());
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{url}/widgets/{Id(widgets[1])}")).StatusCode);
        var user = await JsonAsync(client.GetAsync("api/dashboards?userId=1"));
        Assert.Equal(4, user.EnumerateArray().Single(d => Id(d) == Id(dashboard)).GetProperty("widgets").GetArrayLength());
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync(url)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(url)).StatusCode);
    }

    [Fact]
    public async Task A_scheduled_reports_job_follows_it_and_its_run_lands_in_the_history()
    {
        var client = await factory.AdminAsync();
        var template = await JsonAsync(client.PostAsJsonAsync("api/reports/templates", new { name = "По расписанию", config = ProjectsConfig, isShared = false }));

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/scheduled-reports", new { templateId = Id(template), cronExpression = "каждый день" })).StatusCode);
        var scheduled = await JsonAsync(client.PostAsJsonAsync("api/scheduled-reports",
            new { templateId = Id(template), cronExpression = "0 6 * * *", parameters = new { }, recipients = "a@bramelor.local; b@bramelor.local" }));
        var id = Id(scheduled);
        Assert.Equal(2, scheduled.GetProperty("recipients").GetArrayLength());
        Assert.Equal("0 6 * * *", JobCron(id));

        var edited = await JsonAsync(client.PutAsJsonAsync($"api/scheduledreports/{id}", new { id, scheduleCron = "30 7 * * 1", recipients = new[] { "a@bramelor.local" }, isActive = true }));
        Assert.Equal("30 7 * * 1", edited.GetProperty("scheduleCron").GetString());
        Assert.Equal("30 7 * * 1", JobCron(id));
        Assert.Equal(HttpStatusCode.OK, (await client.PatchAsync($"api/scheduled-reports/{id}/toggle?isActive=False", null)).StatusCode);
        Assert.Null(JobCron(id));
        await client.PatchAsync($"api/scheduled-reports/{id}/toggle?isActive=True", null);
        Assert.Equal("30 7 * * 1", JobCron(id));
        Assert.Contains((await JsonAsync(client.GetAsync("api/scheduled-reports"))).EnumerateArray(), s => Id(s) == id && s.GetProperty("isActive").GetBoolean());

        // The job runs as Hangfire runs it: in a scope of its own, with no request.
        using (var scope = factory.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IScheduledReportJobService>().GenerateScheduledReportAsync(id);

        var history = await JsonAsync(client.GetAsync("api/reports/history"));
        Assert.Contains(history.EnumerateArray(), r => r.GetProperty("templateId").GetString() == Id(template).ToString() && r.GetProperty("status").GetString() == "Completed");
        Assert.NotEqual(JsonValueKind.Null, (await JsonAsync(client.GetAsync($"api/scheduled-reports/{id}"))).GetProperty("lastGeneratedAt").ValueKind);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"api/scheduled-reports/{id}")).StatusCode);
        Assert.Null(JobCron(id));
    }

    [Fact]
    public async Task A_scheduled_report_is_not_opened_by_a_user_without_an_administrator_role()
    {
        var admin = await factory.AdminAsync();
        var (other, _) = await factory.NewUserAsync();
        var template = await JsonAsync(admin.PostAsJsonAsync("api/reports/templates", new { name = "Чужое расписание", config = ProjectsConfig, isShared = false }));
        var scheduled = await JsonAsync(admin.PostAsJsonAsync("api/scheduled-reports", new { templateId = Id(template), cronExpression = "0 6 * * *", recipients = "a@bramelor.local" }));

        Assert.Equal(HttpStatusCode.Unauthorized, (await other.GetAsync($"api/scheduled-reports/{Id(scheduled)}")).StatusCode);
        (await admin.DeleteAsync($"api/scheduled-reports/{Id(scheduled)}")).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task Another_users_templates_reports_dashboards_and_schedules_are_refused()
    {
        var admin = await factory.AdminAsync();
        var (other, _) = await factory.NewUserAsync();
        var template = await JsonAsync(admin.PostAsJsonAsync("api/reports/templates", new { name = "Личный", config = ProjectsConfig, isShared = false }));
        var report = await JsonAsync(admin.PostAsJsonAsync("api/reports/generate", new { templateId = Id(template), parameters = new { } }));
        var dashboard = await JsonAsync(admin.PostAsJsonAsync("api/dashboards", new { name = "Личный" }));
        var widget = await JsonAsync(admin.PostAsJsonAsync($"api/dashboards/{Id(dashboard)}/widgets", new { type = "Metric", config = "{}" }));

        Assert.Equal(HttpStatusCode.Unauthorized, (await other.GetAsync($"api/reports/templates/{Id(template)}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.PutAsJsonAsync($"api/reports/templates/{Id(template)}", new { name = "x", config = "{}" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.PostAsJsonAsync("api/reports/generate", new { templateId = Id(template) })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await other.PostAsync($"api/reports/{Id(report)}/export?format=csv", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.GetAsync($"api/dashboards/{Id(dashboard)}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.GetAsync($"api/dashboards/{Id(dashboard)}/widgets/{Id(widget)}/data")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.DeleteAsync($"api/dashboards/{Id(dashboard)}")).StatusCode);
        // Scheduled reports are for administrators.
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.GetAsync("api/scheduled-reports")).StatusCode);
        Assert.Empty((await JsonAsync(other.GetAsync("api/reports/templates"))).EnumerateArray().Where(t => Id(t) == Id(template)));
    }
}
