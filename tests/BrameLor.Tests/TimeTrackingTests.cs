using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using BrameLor.Domain.Entities;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Tests;

/// <summary>
/// Each test uses fresh users, so reports read without a period hold only that test's entries.
/// </summary>
[Collection("server")]
public class TimeTrackingTests(ServerFactory factory)
{
    /// <summary>
    /// A fixed UTC day keeps the report windows and the export file name predictable.
    /// </summary>
    private static readonly DateTime Day = new(2026, 3, 10, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// These bytes are uploaded as image/png and must come back byte for byte.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4];

    /// <summary>
    /// The status is checked before the body is read, so a failing call reports its status.
    /// </summary>
    private static async Task<JsonElement> JsonAsync(Task<HttpResponseMessage> call, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await call;
        Assert.Equal(expected, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// "O" gives round-trip UTC text, for example from=2026-03-10T00:00:00.0000000Z.
    /// </summary>
    private static string Period(DateTime from, DateTime to) => $"from={from:O}&to={to:O}";

    /// <summary>An entry as the client queues it: five minutes from the given time, at 60 % activity.</summary>
    private static object Entry(Guid taskId, DateTime start, int creditedPercent = 100, string method = "VfsTaskFile", int activity = 60, object[]? screenshots = null) => new
    {
        id = Guid.NewGuid(), taskId, startTime = start, endTime = start.AddMinutes(5), activityLevel = activity,
        activeWindowTitle = "plan.dwg - AutoCAD", sourceFileName = "plan.dwg", assignmentMethod = method,
        assignmentReason = "Файл задачи", creditedPercent, screenshots = screenshots ?? []
    };

    private static Task<HttpResponseMessage> SubmitAsync(HttpClient client, params object[] entries) =>
        client.PostAsJsonAsync("api/time-tracking/logs/bulk", new { entries });

    private static Task<HttpResponseMessage> UploadAsync(HttpClient client)
    {
        var image = new ByteArrayContent(Png);
        image.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        return client.PostAsync("api/time-tracking/screenshots", new MultipartFormDataContent { { image, "file", "shot.png" } });
    }

    /// <summary>A project with one task, titled as given.</summary>
    private Task<Guid> ArrangeTaskAsync(string title) => factory.DbAsync(async db =>
    {
        var admin = await db.Users.FirstAsync(u => u.Email == ServerFactory.AdminEmail);
        var project = new Project { Id = Guid.NewGuid(), Name = "Проект " + title, ManagerId = admin.Id, CreatedAt = DateTime.UtcNow };
        var task = new BrameLor.Domain.Entities.Task
        {
            Id = Guid.NewGuid(), Title = title, ReadableId = "T-" + title, StatusId = 2, PriorityId = 1,
            CreatedById = admin.Id, AssigneeId = admin.Id, UpdatedAt = DateTime.UtcNow
        };
        project.Tasks.Add(task);
        db.Projects.Add(project);
        await db.SaveChangesAsync();
        return task.Id;
    });

    [Fact]
    public async Task A_batch_is_read_back_in_the_time_report_for_a_period_and_per_user()
    {
        var (client, userId) = await factory.NewUserAsync();
        var (other, _) = await factory.NewUserAsync();
        var admin = await factory.AdminAsync();
        var taskId = await ArrangeTaskAsync("Отчёт");
        var shot = new { id = Guid.NewGuid(), nasPath = $"/screenshots/{userId}/2026/03/10/a.png", takenAt = Day.AddHours(9).AddMinutes(1) };
        // The second entry is two days before Day, outside the period queried below.
        object[] batch = [Entry(taskId, Day.AddHours(9), screenshots: [shot]), Entry(taskId, Day.AddDays(-2))];

        Assert.Equal(HttpStatusCode.NoContent, (await SubmitAsync(client, batch)).StatusCode);
        // Sent again after a lost answer, the batch is stored once.
        Assert.Equal(HttpStatusCode.NoContent, (await SubmitAsync(client, batch)).StatusCode);

        var mine = await JsonAsync(client.GetAsync($"api/time-tracking/report?{Period(Day, Day.AddDays(1))}"));
        var entry = Assert.Single(mine.GetProperty("entries").EnumerateArray());
        // One five-minute entry gives 5/60 ≈ 0.083333 hours. The resent batch must not double it.
        Assert.Equal(5 / 60.0, mine.GetProperty("totalHours").GetDouble(), 6);
        Assert.Equal("Отчёт", entry.GetProperty("taskTitle").GetString());
        Assert.True(entry.GetProperty("isCreditedToProject").GetBoolean());
        Assert.Equal(shot.id, Assert.Single(entry.GetProperty("screenshots").EnumerateArray()).GetProperty("id").GetGuid());
        Assert.Equal(1, mine.GetProperty("timeByTask").GetProperty(taskId.ToString()).GetProperty("entriesCount").GetInt32());

        var byAdmin = await JsonAsync(admin.GetAsync($"api/time-tracking/report?userId={userId}"));
        // Without a period, the administrator sees both entries, including the one outside the
        // day.
        Assert.Equal(2, byAdmin.GetProperty("entries").GetArrayLength());
        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync($"api/time-tracking/report?userId={userId}")).StatusCode);
    }

    [Fact]
    public async Task A_batch_keeps_the_credited_share_and_drops_what_it_cannot_store()
    {
        var (client, _) = await factory.NewUserAsync();
        var taskId = await ArrangeTaskAsync("Доли");

        // The four entries are: a 50 % fallback, a 0 % share, an unknown task, and a zero-length
        // interval that also leaves out the optional fields.
        await SubmitAsync(client,
            Entry(taskId, Day.AddHours(10), 50, "Fallback50"),
            Entry(taskId, Day.AddHours(11), 0),
            Entry(Guid.NewGuid(), Day.AddHours(12)),
            new { id = Guid.NewGuid(), taskId, startTime = Day.AddHours(13), endTime = Day.AddHours(13), activityLevel = 10 });

        var entries = (await JsonAsync(client.GetAsync($"api/time-tracking/report?{Period(Day, Day.AddDays(1))}")))
            .GetProperty("entries").EnumerateArray().OrderBy(e => e.GetProperty("startTime").GetDateTime()).ToList();
        Assert.Equal(3, entries.Count); // the empty interval is skipped
        // Sorted by start, the shares read back as 50, 100 (the entry sent with 0) and 100.
        Assert.Equal(new[] { 50, 100, 100 }, entries.Select(e => e.GetProperty("creditedPercent").GetInt32()));
        Assert.Equal("Fallback50", entries[0].GetProperty("assignmentMethod").GetString());
        // An unknown task is not kept: the time stays the user's, credited to no project.
        Assert.Equal(JsonValueKind.Null, entries[2].GetProperty("taskId").ValueKind);
        Assert.False(entries[2].GetProperty("isCreditedToProject").GetBoolean());

        // An activity level out of 0–100 refuses the whole batch.
        Assert.Equal(HttpStatusCode.BadRequest, (await SubmitAsync(client, Entry(taskId, Day.AddHours(14)), Entry(taskId, Day.AddHours(15), activity: 101))).StatusCode);
        // Still 3 entries, so the refused batch stored nothing, not even its valid 14:00 entry.
        Assert.Equal(3, (await JsonAsync(client.GetAsync($"api/time-tracking/report?{Period(Day, Day.AddDays(1))}"))).GetProperty("entries").GetArrayLength());
    }

    [Fact]
    public async Task An_uploaded_screenshot_is_read_back_by_its_owner_and_an_administrator_only()
    {
        var (client, _) = await factory.NewUserAsync();
        var (other, _) = await factory.NewUserAsync();
        var admin = await factory.AdminAsync();
        var taskId = await ArrangeTaskAsync("Скриншоты");

        // With no stored setting, screenshots are on.
        Assert.True((await JsonAsync(client.GetAsync("api/time-tracking/screenshots/my-setting"))).GetProperty("screenshotsEnabled").GetBoolean());
        var uploaded = await JsonAsync(UploadAsync(client));
        var nasPath = uploaded.GetProperty("nasPath").GetString()!;
        // The server picks the stored path. The test only fixes its ".png" ending.
        Assert.EndsWith(".png", nasPath);
        var shotId = Guid.NewGuid();
        await SubmitAsync(client, Entry(taskId, Day.AddHours(9), screenshots: [new { id = shotId, nasPath, takenAt = Day.AddHours(8) }]));

        var content = await client.GetAsync($"api/time-tracking/screenshots/{shotId}/content");
        Assert.Equal("image/png", content.Content.Headers.ContentType!.MediaType);
        Assert.Equal(Png, await content.Content.ReadAsByteArrayAsync());
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync($"api/time-tracking/screenshots/{shotId}/content")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync($"api/time-tracking/screenshots/{shotId}/content")).StatusCode);

        // A shot taken before its interval is kept at the interval's start.
        var entry = (await JsonAsync(client.GetAsync($"api/time-tracking/report?taskId={taskId}"))).GetProperty("entries")[0];
        // ToUniversalTime allows for GetDateTime reading the value as local. The 08:00 shot is
        // stored at 09:00.
        Assert.Equal(Day.AddHours(9), entry.GetProperty("screenshots")[0].GetProperty("takenAt").GetDateTime().ToUniversalTime());
    }

    [Fact]
    public async Task Screenshots_switched_off_refuse_the_upload_and_are_dropped_from_a_batch()
    {
        var (client, userId) = await factory.NewUserAsync();
        var admin = await factory.AdminAsync();
        var taskId = await ArrangeTaskAsync("Без скриншотов");
        await factory.DbAsync(db =>
        {
            db.UserScreenshotSettings.Add(new UserScreenshotSetting { UserId = userId, ScreenshotsEnabled = false });
            return db.SaveChangesAsync();
        });

        Assert.False((await JsonAsync(client.GetAsync("api/time-tracking/screenshots/my-setting"))).GetProperty("screenshotsEnabled").GetBoolean());
        // An administrator is never photographed, whatever is stored.
        Assert.False((await JsonAsync(admin.GetAsync("api/time-tracking/screenshots/my-setting"))).GetProperty("screenshotsEnabled").GetBoolean());
        Assert.Equal(HttpStatusCode.Forbidden, (await UploadAsync(client)).StatusCode);

        // The entry is kept and only its screenshots are dropped.
        await SubmitAsync(client, Entry(taskId, Day.AddHours(9), screenshots: [new { id = Guid.NewGuid(), nasPath = $"/screenshots/{userId}/a.png", takenAt = Day.AddHours(9) }]));
        var entry = Assert.Single((await JsonAsync(client.GetAsync("api/time-tracking/report"))).GetProperty("entries").EnumerateArray());
        Assert.Equal(0, entry.GetProperty("screenshots").GetArrayLength());
    }

    [Fact]
    public async Task A_users_activity_for_a_day_lists_that_days_entries_newest_first()
    {
        var (client, userId) = await factory.NewUserAsync();
        var admin = await factory.AdminAsync();
        var taskId = await ArrangeTaskAsync("Активность");
        // The third entry, on the next day, falls outside the period asked for.
        await SubmitAsync(client, Entry(taskId, Day.AddHours(9)), Entry(taskId, Day.AddHours(15)), Entry(taskId, Day.AddDays(1).AddHours(9)));

        var day = await JsonAsync(admin.GetAsync($"api/time-tracking/users/{userId}/activity?{Period(Day, Day.AddDays(1))}"));
        Assert.Equal(new[] { Day.AddHours(15), Day.AddHours(9) }, day.EnumerateArray().Select(e => e.GetProperty("startTime").GetDateTime().ToUniversalTime()));
        // Five minutes, from the interval set in Entry.
        Assert.Equal(5, day[0].GetProperty("durationMinutes").GetInt32());
        // This relies on no user having id 999999.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("api/time-tracking/users/999999/activity")).StatusCode);
    }

    [Fact]
    public async Task The_time_report_is_exported_as_xlsx_with_a_row_per_entry()
    {
        var (client, userId) = await factory.NewUserAsync();
        var admin = await factory.AdminAsync();
        var taskId = await ArrangeTaskAsync("Экспорт");
        await SubmitAsync(client, Entry(taskId, Day.AddHours(9), 50, "Fallback50"), Entry(taskId, Day.AddHours(10)));

        var response = await admin.GetAsync($"api/time-tracking/report/export?userId={userId}&{Period(Day, Day.AddDays(1))}");
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", response.Content.Headers.ContentType!.MediaType);
        // The name holds the user id and the from and to dates as yyyyMMdd.
        Assert.Equal($"time-report-{userId}-20260310-20260311.xlsx", response.Content.Headers.ContentDisposition!.FileName);
        using var workbook = new XLWorkbook(new MemoryStream(await response.Content.ReadAsByteArrayAsync()));
        var sheet = workbook.Worksheet("Записи");
        // Row 1 is the header. Column 6 holds the task title and column 9 the credited percent.
        // Row 2 holds the 10:00 entry (100) before the 09:00 entry (50), so newest comes first.
        Assert.Equal(new[] { "Экспорт", "Экспорт" }, new[] { 2, 3 }.Select(r => sheet.Cell(r, 6).GetString()));
        Assert.Equal(new[] { 100, 50 }, new[] { 2, 3 }.Select(r => sheet.Cell(r, 9).GetValue<int>()));
        // The per-task sheet lists the task by its readable id.
        Assert.Equal("T-Экспорт", workbook.Worksheet("По задачам").Cell(2, 1).GetString());
    }
}
