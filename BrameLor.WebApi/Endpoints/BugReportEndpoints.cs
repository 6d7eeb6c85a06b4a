using BrameLor.Application.Common.Interfaces;

namespace BrameLor.WebApi.Endpoints;

/// <summary>
/// The client's bug-report dialog: POST api/bug-reports {title, description, log?} (log: the tail of
/// the client's log file when the user attaches it). Each report is kept for an administrator in
/// its own folder under BugReports:Path: report.txt (text, sender, client headers, time) and
/// client.log.
/// </summary>
public static class BugReportEndpoints
{
    public record BugReportRequest(string Title, string Description, string? Log);

    public static IEndpointRouteBuilder MapBugReportEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("api/bug-reports", async (BugReportRequest request, HttpRequest http, ICurrentUserService user,
            IConfiguration configuration, IWebHostEnvironment environment, CancellationToken ct) =>
        {
            var id = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..24];
            var folder = Path.Combine(environment.ContentRootPath, configuration["BugReports:Path"] ?? "App_Data/bug-reports", id);
            Directory.CreateDirectory(folder);
            var report = $"""
                Title: {request.Title}
                From: {user.UserName} <{user.UserEmail}> (user {user.UserId})
                Client: version {http.Headers["X-Client-Version"]}, machine {http.Headers["X-Machine-Hostname"]}, instance {http.Headers["X-Client-Instance-Id"]}
                Received: {DateTime.UtcNow:O}
                Log attached: {(string.IsNullOrEmpty(request.Log) ? "no" : "yes")}

                {request.Description}

                """;
            await File.WriteAllTextAsync(Path.Combine(folder, "report.txt"), report, ct);
            if (!string.IsNullOrEmpty(request.Log))
                await File.WriteAllTextAsync(Path.Combine(folder, "client.log"), request.Log, ct);
            return Results.Ok(new { id });
        }).RequireAuthorization();

        return app;
    }
}
