using System.Net;

namespace BrameLor.Tests;

public class HealthTests : IClassFixture<ServerFactory>
{
    private readonly ServerFactory _factory;

    public HealthTests(ServerFactory factory) => _factory = factory;

    [Fact]
    public async Task Health_answers_get_and_head_without_sign_in()
    {
        var client = _factory.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/health")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, "/api/health"))).StatusCode);
    }
}
