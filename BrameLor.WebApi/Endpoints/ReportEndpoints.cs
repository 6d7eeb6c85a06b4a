using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Reports.Commands.CreateReportTemplate;
using BrameLor.Application.Reports.Commands.DeleteReportTemplate;
using BrameLor.Application.Reports.Commands.GenerateReport;
using BrameLor.Application.Reports.Commands.UpdateReportTemplate;
using BrameLor.Application.Reports.Queries.GetReportHistory;
using BrameLor.Application.Reports.Queries.GetReportTemplateById;
using BrameLor.Application.Reports.Queries.GetReportTemplates;
using BrameLor.Domain.Entities;
using BrameLor.WebApi.Services;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.WebApi.Endpoints;

/// <summary>
/// Report templates, generating a report, the history and export (api/reports). The client's
/// userId and ownerId are not read: the handlers work for the signed-in user.
/// </summary>
public static class ReportEndpoints
{
    /// <summary>
    /// A missing Name or Config reaches the commands as an empty string, never null.
    /// </summary>
    public record TemplateRequest(string? Name, string? Config, bool IsShared);

    public record GenerateRequest(Guid? TemplateId, Dictionary<string, object>? Parameters);

    public static IEndpointRouteBuilder MapReportEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("api/reports").RequireAuthorization();

        group.MapGet("templates", async (bool? onlyShared, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetReportTemplatesQuery { OnlyShared = onlyShared }, ct)));

        group.MapGet("templates/{templateId:guid}", async (Guid templateId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetReportTemplateByIdQuery(templateId), ct)));

        group.MapPost("templates", async (TemplateRequest request, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new CreateReportTemplateCommand
            {
                Name = request.Name ?? string.Empty,
                Config = request.Config ?? string.Empty,
                IsShared = request.IsShared
            }, ct)));

        group.MapPut("templates/{templateId:guid}", async (Guid templateId, TemplateRequest request, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new UpdateReportTemplateCommand
            {
                Id = templateId,
                Name = request.Name ?? string.Empty,
                Config = request.Config ?? string.Empty,
                IsShared = request.IsShared
            }, ct);
            // The answer is the template read back after the update, so the client gets the stored
            // state rather than the command's result.
            return Results.Ok(await sender.Send(new GetReportTemplateByIdQuery(templateId), ct));
        });

        group.MapDelete("templates/{templateId:guid}", async (Guid templateId, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new DeleteReportTemplateCommand(templateId), ct);
            return Results.NoContent();
        });

        // The report's data is kept beside the history row, so that it can be exported later.
        group.MapPost("generate", async (GenerateRequest request, ISender sender, ReportExportService exports, CancellationToken ct) =>
        {
            // A missing TemplateId is sent as Guid.Empty and missing parameters as an empty
            // dictionary.
            var report = await sender.Send(new GenerateReportCommand
            {
                TemplateId = request.TemplateId ?? Guid.Empty,
                Parameters = request.Parameters ?? new()
            }, ct);
            // This runs only after the command has returned the history row's Id. If it fails, the
            // row exists without data, and a later export of it answers 404.
            await exports.SaveDataAsync(report.Id, report.Data, ct);
            return Results.Ok(report);
        });

        // Limit falls back to 50 when absent. No upper bound is applied here.
        group.MapGet("history", async (Guid? templateId, DateTime? fromDate, DateTime? toDate, int? limit, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetReportHistoryQuery
            {
                TemplateId = templateId,
                FromDate = fromDate,
                ToDate = toDate,
                Limit = limit ?? 50
            }, ct)));

        // A report of the caller's history is written out as excel (xlsx), pdf or csv; the file is
        // the answer, and its path becomes the report's FilePath.
        group.MapPost("{reportId:guid}/export", async (Guid reportId, string? format, ICurrentUserService currentUser,
            IApplicationDbContext context, ReportExportService exports, CancellationToken ct) =>
        {
            var userId = currentUser.UserId ?? throw new UnauthorizedAccessException("Пользователь не авторизован");
            // Matching on GeneratedBy makes another user's report answer 404, the same as one that
            // does not exist.
            var report = await context.Reports.FirstOrDefaultAsync(r => r.Id == reportId && r.GeneratedBy == userId, ct)
                ?? throw new NotFoundException(nameof(Report), reportId);
            var data = await exports.LoadDataAsync(reportId, ct) ?? throw new NotFoundException("Данные отчета", reportId);
            var fileName = $"report-{reportId}";
            // The format is compared trimmed and lower-cased, so " XLSX " works. A missing format
            // falls to the default arm and answers 400. Only the chosen exporter runs.
            var (path, contentType) = format?.Trim().ToLowerInvariant() switch
            {
                "excel" or "xlsx" => (await exports.ExportToExcelAsync(data, fileName, ct), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"),
                "pdf" => (await exports.ExportToPdfAsync(data, fileName, ct), "application/pdf"),
                "csv" => (await exports.ExportToCsvAsync(data, fileName, ct), "text/csv"),
                _ => throw new BadHttpRequestException($"Неизвестный формат экспорта: '{format}'")
            };
            // Each export overwrites FilePath, so it always names the latest exported file.
            report.FilePath = path;
            await context.SaveChangesAsync(ct);
            // Results.File sends a rooted path from disk and resolves a relative one against the
            // web root.
            return Results.File(path, contentType, Path.GetFileName(path));
        });

        return app;
    }
}
