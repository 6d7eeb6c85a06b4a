/*
 * Result of a spreadsheet export. The file bytes and name must both be set at creation, and the
 * content type defaults to the .xlsx MIME type.
 */
using BrameLor.Application.TimeTracking.Queries.GetTimeReport;
using BrameLor.Application.TimeTracking.Common;

namespace BrameLor.Application.TimeTracking.Exports;

public sealed class TimeTrackingExcelExportResult
{
    public required byte[] Data { get; init; }
    public required string FileName { get; init; }
    public string ContentType { get; init; } = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
}
