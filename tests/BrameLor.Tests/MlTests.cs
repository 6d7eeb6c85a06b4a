using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrameLor.Tests;

[Collection("server")]
public class MlTests(ServerFactory factory)
{
    [Fact]
    public async Task A_training_batch_is_stored_without_repeats_and_read_back()
    {
        var client = await factory.AdminAsync();
        // A unique subject lets this test count only its own records in shared data.
        var subject = "Счёт " + Guid.NewGuid().ToString("N")[..8];
        var batch = new
        {
            records = new[]
            {
                new { subject, senderEmail = "buh@a.ru", senderDomain = "a.ru", bodyPreview = "во вложении", label = "finance", labelDisplayName = "Финансы", createdAt = DateTime.UtcNow.AddMinutes(-2) },
                new { subject, senderEmail = "buh@a.ru", senderDomain = "a.ru", bodyPreview = "", label = "spam", labelDisplayName = "Спам", createdAt = DateTime.UtcNow.AddMinutes(-1) }
            },
            clientId = "client-1"
        };
        var before = await client.GetFromJsonAsync<int>("/api/ml/training-data/count");

        // The batch call returns the number stored: 2 the first time and 0 for the identical
        // resend.
        Assert.Equal(2, await (await client.PostAsJsonAsync("/api/ml/training-data/batch", batch)).Content.ReadFromJsonAsync<int>());
        Assert.Equal(0, await (await client.PostAsJsonAsync("/api/ml/training-data/batch", batch)).Content.ReadFromJsonAsync<int>());

        Assert.Equal(before + 2, await client.GetFromJsonAsync<int>("/api/ml/training-data/count"));
        // A limit of 2000 lets these records appear among those from other tests.
        var data = await client.GetFromJsonAsync<JsonElement>("/api/ml/training-data?limit=2000");
        Assert.Equal(2, data.GetProperty("records").EnumerateArray().Count(r => r.GetProperty("subject").GetString() == subject));
    }

    [Fact]
    public async Task An_uploaded_model_is_served_until_a_better_one_comes()
    {
        var client = await factory.AdminAsync();
        // trainingRecordCount is the field a later upload is compared on, and
        // latestTrainingDataDate stays fixed.
        Task<HttpResponseMessage> Upload(byte[] model, int records) => client.PostAsync("/api/ml/model/upload", new MultipartFormDataContent
        {
            { new ByteArrayContent(model), "modelFile", "mail_classifier.zip" },
            { new StringContent(records.ToString()), "trainingRecordCount" },
            { new StringContent(DateTime.UtcNow.ToString("O")), "trainedAt" },
            { new StringContent(new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc).ToString("O")), "latestTrainingDataDate" },
            { new StringContent("client-1"), "sourceClientId" }
        });
        var first = RandomNumberGenerator.GetBytes(2048);
        var second = RandomNumberGenerator.GetBytes(1024);

        (await Upload(first, 100)).EnsureSuccessStatusCode();
        var metadata = await client.GetFromJsonAsync<JsonElement>("/api/ml/model/metadata");
        // The stored hash is SHA-256 hex of the uploaded bytes, compared without regard to case.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(first)), metadata.GetProperty("modelHash").GetString(), ignoreCase: true);
        Assert.Equal(first, await client.GetByteArrayAsync("/api/ml/model/download"));

        // An equal record count (100) gets 409 and keeps the first model, while 101 replaces it.
        Assert.Equal(HttpStatusCode.Conflict, (await Upload(second, 100)).StatusCode);
        (await Upload(second, 101)).EnsureSuccessStatusCode();
        Assert.Equal(second, await client.GetByteArrayAsync("/api/ml/model/download"));
    }
}
