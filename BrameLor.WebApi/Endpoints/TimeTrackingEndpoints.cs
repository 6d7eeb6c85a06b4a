using BrameLor.Application.TimeTracking.Commands.SubmitBulkTimeLogs;
using BrameLor.Application.TimeTracking.Commands.UploadScreenshot;
using BrameLor.Application.TimeTracking.Common;
using BrameLor.Application.TimeTracking.Exports;
using BrameLor.Application.TimeTracking.Queries.GetMyScreenshotSetting;
using BrameLor.Application.TimeTracking.Queries.GetScreenshotContent;
using BrameLor.Application.TimeTracking.Queries.GetTimeReport;
using BrameLor.Application.TimeTracking.Queries.GetUserActivity;
using MediatR;

namespace BrameLor.WebApi.Endpoints;

/// <summary>
/// Time tracking (api/time-tracking): the client's batches of tracked intervals, screenshots
/// (multipart upload, content, the caller's setting), the time report and its xlsx export, and a
/// user's activity. The report, its export and the activity take userId, taskId, from and to.
/// </summary>
public static class TimeTrackingEndpoints
{
    public static IEndpointRouteBuilder MapTimeTrackingEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("api/time-tracking").RequireAuthorization();

        group.MapPost("logs/bulk", async (BulkTimeLogRequestDto request, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new SubmitBulkTimeLogsCommand(request), ct);
            return Results.NoContent();
        });

        // Multipart: the image in the field "file"; its part's content type is the screenshot's.
        group.MapPost("screenshots", async (HttpRequest http, ISender sender, CancellationToken ct) =>
        {
            // A non-form body is refused with 400 before any of it is read.
            if (!http.HasFormContentType)
                throw new BadHttpRequestException("Ожидается multipart/form-data.");
            var form = await http.ReadFormAsync(ct);
            var file = form.Files.GetFile("file") ?? throw new BadHttpRequestException("Нет файла скриншота (file).");
            // The whole image is buffered in memory before the command is sent.
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer, ct);
            return Results.Ok(await sender.Send(new UploadScreenshotCommand
            {
                FileData = buffer.ToArray(),
                FileName = file.FileName,
                ContentType = string.IsNullOrEmpty(file.ContentType) ? "image/jpeg" : file.ContentType
            }, ct));
        });

        group.MapGet("screenshots/{screenshotId:guid}/content", async (Guid screenshotId, ISender sender, CancellationToken ct) =>
        {
            var content = await sender.Send(new GetScreenshotContentQuery { ScreenshotId = screenshotId }, ct);
            // The stored FileName becomes the download name.
            return Results.File(content.Data, content.ContentType, content.FileName);
        });

        group.MapGet("screenshots/my-setting", async (ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetMyScreenshotSettingQuery(), ct)));

        group.MapGet("report", async (long? userId, Guid? taskId, DateTime? from, DateTime? to, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetTimeReportQuery { UserId = userId, TaskId = taskId, From = from, To = to }, ct)));

        group.MapGet("report/export", async (long? userId, Guid? taskId, DateTime? from, DateTime? to, ISender sender,
            ITimeTrackingExcelExportService export, CancellationToken ct) =>
        {
            // This is the same query as the report route, so the export holds exactly what the
            // report shows.
            var report = await sender.Send(new GetTimeReportQuery { UserId = userId, TaskId = taskId, From = from, To = to }, ct);
            // Each part is appended only when its value is given, with dates as yyyyMMdd. With
            // only userId 7, the name is "time-report-7".
            var name = "time-report" + (userId is { } user ? $"-{user}" : "") + (from is { } start ? $"-{start:yyyyMMdd}" : "") + (to is { } end ? $"-{end:yyyyMMdd}" : "");
            var file = await export.ExportTimeReportAsync(report, name, ct);
            return Results.File(file.Data, file.ContentType, file.FileName);
        });

        group.MapGet("users/{userId:long}/activity", async (long userId, Guid? taskId, DateTime? from, DateTime? to, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetUserActivityQuery { UserId = userId, TaskId = taskId, From = from, To = to }, ct)));

        return app;
    }
}
