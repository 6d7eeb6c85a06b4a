using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace BrameLor.Tests;

[Collection("server")]
public class IncomingDocumentTests(ServerFactory factory)
{
    [Fact]
    public async Task A_mail_is_registered_once_with_a_number_and_listed()
    {
        var client = await factory.AdminAsync();
        var messageId = $"<{Guid.NewGuid():N}@mail.example>";
        var mail = new { from = "petrov@example.ru", subject = "О сроках", bodyPreview = "Просим сообщить", messageId, receivedAt = DateTime.UtcNow, assigneeId = 1 };

        var registered = await (await client.PostAsJsonAsync("/api/incoming-documents/register", mail)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Matches(@"^ВХ-\d{5}/\d{4}$", registered.GetProperty("registrationNumber").GetString());

        var list = await client.GetFromJsonAsync<JsonElement>("/api/incoming-documents?limit=500&offset=0");
        var row = list.GetProperty("data").EnumerateArray().Single(d => d.GetProperty("messageId").GetString() == messageId);
        Assert.Equal(("petrov@example.ru", "Администратор"), (row.GetProperty("senderEmail").GetString(), row.GetProperty("assigneeName").GetString()));

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/incoming-documents/register", mail)).StatusCode);
    }

    [Fact]
    public async Task Mails_registered_at_once_get_different_numbers()
    {
        var client = await factory.AdminAsync();

        var registrations = await Task.WhenAll(Enumerable.Range(0, 8).Select(async _ =>
        {
            var mail = new { from = "petrov@example.ru", subject = "Одновременно", messageId = $"<{Guid.NewGuid():N}@mail.example>", receivedAt = DateTime.UtcNow };
            return await (await client.PostAsJsonAsync("/api/incoming-documents/register", mail)).Content.ReadFromJsonAsync<JsonElement>();
        }));

        Assert.Equal(8, registrations.Select(r => r.GetProperty("registrationNumber").GetString()).Distinct().Count());
    }

    [Fact]
    public async Task A_processed_mail_is_marked_and_its_id_read_back()
    {
        var client = await factory.AdminAsync();
        var messageId = $"<{Guid.NewGuid():N}@mail.example>";

        (await client.PostAsJsonAsync("/api/incoming-documents/processed", new { messageId, action = "Ignored" })).EnsureSuccessStatusCode();
        // Marking again is allowed and changes nothing.
        (await client.PostAsJsonAsync("/api/incoming-documents/processed", new { messageId, action = "Registered" })).EnsureSuccessStatusCode();

        Assert.Contains(messageId, await client.GetFromJsonAsync<string[]>("/api/incoming-documents/processed-ids?maxAgeDays=30"));
    }
}
