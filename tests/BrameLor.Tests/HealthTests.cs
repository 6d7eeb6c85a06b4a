using System.Net;

namespace BrameLor.Tests;

[Collection("server")]
public class HealthTests(ServerFactory factory)
{
    [Fact]
    public async Task Health_answers_get_and_head_without_sign_in()
    {
        var client = factory.CreateClient();
        // An anonymous client must get 200 for HEAD as well as GET.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/health")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, "/api/health"))).StatusCode);
    }
}
