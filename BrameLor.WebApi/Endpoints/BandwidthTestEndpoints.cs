namespace BrameLor.WebApi.Endpoints;

/// <summary>
/// The client's network speed test: it downloads `size` bytes and uploads a body whose bytes are
/// read and counted; both for signed-in users.
/// </summary>
public static class BandwidthTestEndpoints
{
    private const int ChunkSize = 64 * 1024;

    public static IEndpointRouteBuilder MapBandwidthTestEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("api/bandwidth-test").RequireAuthorization();

        group.MapGet("download", async (long size, HttpResponse response, CancellationToken ct) =>
        {
            response.ContentType = "application/octet-stream";
            response.ContentLength = size;
            var chunk = new byte[ChunkSize];
            for (var left = size; left > 0; left -= ChunkSize)
                await response.Body.WriteAsync(chunk.AsMemory(0, (int)Math.Min(ChunkSize, left)), ct);
        });

        group.MapPost("upload", async (HttpRequest request, CancellationToken ct) =>
        {
            var buffer = new byte[ChunkSize];
            long received = 0;
            int read;
            while ((read = await request.Body.ReadAsync(buffer, ct)) > 0)
                received += read;
            return Results.Ok(new { receivedBytes = received });
        });

        return app;
    }
}
