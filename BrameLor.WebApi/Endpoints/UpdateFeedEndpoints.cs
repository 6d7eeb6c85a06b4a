using Microsoft.Extensions.FileProviders;

namespace BrameLor.WebApi.Endpoints;

/// <summary>
/// The client's update feed as Velopack reads it: anonymous static files under api/updates
/// (releases.{channel}.json and the packages it names) from the folder Updates:FeedPath.
/// </summary>
public static class UpdateFeedEndpoints
{
    public static WebApplication UseUpdateFeed(this WebApplication app)
    {
        var folder = Path.Combine(app.Environment.ContentRootPath, app.Configuration["Updates:FeedPath"] ?? "App_Data/updates");
        Directory.CreateDirectory(folder);
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)),
            RequestPath = "/api/updates",
            ServeUnknownFileTypes = true,
            DefaultContentType = "application/octet-stream"
        });
        return app;
    }
}
