using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace BrameLor.Tests;

[Collection("server")]
public class ClientSupportTests(ServerFactory factory)
{
    [Fact]
    public async Task The_update_feed_serves_release_files_anonymously()
    {
        // The update feed is served from this folder under the factory's temp directory.
        var feed = Directory.CreateDirectory(Path.Combine(factory.TempDirectory, "updates")).FullName;
        await File.WriteAllTextAsync(Path.Combine(feed, "releases.win.json"), """{"Assets":[{"FileName":"BrameLor-1.0.1-full.nupkg"}]}""");
        await File.WriteAllBytesAsync(Path.Combine(feed, "BrameLor-1.0.1-full.nupkg"), [1, 2, 3]);
        var client = factory.CreateClient();

        // This client has no sign-in, so the feed has to answer anonymously.
        var releases = await client.GetStringAsync("/api/updates/releases.win.json?localVersion=1.0.0&id=BrameLor");

        Assert.Contains("BrameLor-1.0.1-full.nupkg", releases);
        Assert.Equal([1, 2, 3], await client.GetByteArrayAsync("/api/updates/BrameLor-1.0.1-full.nupkg"));
    }

    [Fact]
    public async Task The_bandwidth_test_moves_the_bytes_for_signed_in_users()
    {
        var client = await factory.AdminAsync();

        // The download is 1 MiB (1048576 bytes) and the upload is 512 KiB (524288 bytes). The
        // server reports the bytes it received.
        var downloaded = await client.GetByteArrayAsync("/api/bandwidth-test/download?size=1048576");
        var upload = await client.PostAsync("/api/bandwidth-test/upload", new ByteArrayContent(new byte[524288]));

        Assert.Equal(1048576, downloaded.Length);
        Assert.Equal(524288, (await upload.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("receivedBytes").GetInt64());
        // An anonymous client is refused even for a 10-byte size.
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.CreateClient().GetAsync("/api/bandwidth-test/download?size=10")).StatusCode);
    }

    [Fact]
    public async Task A_bug_report_is_kept_with_its_log()
    {
        var client = await factory.AdminAsync();
        // The client version comes only from this header and is expected in report.txt.
        client.DefaultRequestHeaders.Add("X-Client-Version", "1.0.46");

        var response = await client.PostAsJsonAsync("/api/bug-reports", new { title = "Не открывается файл", description = "Ошибка при открытии", log = "2025-01-01 ERR boom" });

        var id = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
        // Each report gets a folder named by its id under bug-reports, and the log is stored
        // verbatim as client.log.
        var folder = Path.Combine(factory.TempDirectory, "bug-reports", id);
        var report = await File.ReadAllTextAsync(Path.Combine(folder, "report.txt"));
        Assert.Contains("Не открывается файл", report);
        Assert.Contains("Ошибка при открытии", report);
        Assert.Contains("1.0.46", report);
        Assert.Contains(ServerFactory.AdminEmail, report);
        Assert.Equal("2025-01-01 ERR boom", await File.ReadAllTextAsync(Path.Combine(folder, "client.log")));
    }
}
