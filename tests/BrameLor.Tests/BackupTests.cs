using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace BrameLor.Tests;

[Collection("server")]
public class BackupTests(ServerFactory factory)
{
    /// <summary>
    /// Polls every 100 ms, up to 600 times, so about a minute plus request time; any status other
    /// than Running ends the wait, so a failed job returns and its status assertion fails.
    /// </summary>
    private static async Task<JsonElement> FinishedAsync(HttpClient admin, string url)
    {
        for (var i = 0; i < 600; i++)
        {
            var job = await admin.GetFromJsonAsync<JsonElement>(url);
            if (job.GetProperty("status").GetString() != "Running")
                return job;
            await Task.Delay(100);
        }
        throw new TimeoutException(url);
    }

    private static async Task<string> StartAsync(HttpClient admin, string url, object? body = null) =>
        (await (await admin.PostAsJsonAsync(url, body)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("jobId").GetString()!;

    private static async Task<bool> GroupExistsAsync(HttpClient admin, string name) =>
        (await admin.GetFromJsonAsync<JsonElement>("/api/admin/groups")).EnumerateArray().Any(g => g.GetProperty("name").GetString() == name);

    [Fact]
    public async Task A_backup_is_journaled_verified_and_restored_into_the_database()
    {
        var admin = await factory.AdminAsync();
        await admin.PostAsJsonAsync("/api/admin/groups", new { name = "До копии" });

        var backup = await FinishedAsync(admin, $"/api/admin/backups/jobs/{await StartAsync(admin, "/api/admin/backups")}");

        Assert.Equal("Succeeded", backup.GetProperty("status").GetString());
        // Index 0 must be the backup just made, so the list is expected newest first.
        var file = (await admin.GetFromJsonAsync<JsonElement>("/api/admin/backups"))[0].GetProperty("fileName").GetString()!;
        var journal = await admin.GetFromJsonAsync<JsonElement>("/api/admin/backups/journal?tail=10");
        Assert.Contains(journal.EnumerateArray(), e => e.GetProperty("operation").GetString() == "backup" && e.GetProperty("file").GetString() == file);
        Assert.True((await admin.GetFromJsonAsync<JsonElement>("/api/admin/dashboard")).GetProperty("lastBackupDate").GetDateTime() > DateTime.UtcNow.AddMinutes(-5));

        var verify = await FinishedAsync(admin, $"/api/admin/backups/verify/{await StartAsync(admin, "/api/admin/backups/verify")}");
        Assert.Equal("Succeeded", verify.GetProperty("status").GetString());
        Assert.Equal("OK", (await admin.GetFromJsonAsync<JsonElement>("/api/admin/backups"))[0].GetProperty("verifyStatus").GetString());

        // This group is made after the backup, so its absence after the restore shows the database
        // was replaced by the copy.
        await admin.PostAsJsonAsync("/api/admin/groups", new { name = "После копии" });
        // Confirmation must be exactly "YES": lower case is refused with 400, and an unknown file
        // with 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/admin/backups/restore", new { fileName = file, confirm = "yes" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsJsonAsync("/api/admin/backups/restore", new { fileName = "none.dump", confirm = "YES" })).StatusCode);
        var restore = await FinishedAsync(admin, $"/api/admin/backups/restore/{await StartAsync(admin, "/api/admin/backups/restore", new { fileName = file, confirm = "YES" })}");

        Assert.Equal("Succeeded", restore.GetProperty("status").GetString());
        Assert.True(await GroupExistsAsync(admin, "До копии"));
        Assert.False(await GroupExistsAsync(admin, "После копии"));
    }
}
