/*
 * Turns a TimeReportDto into an Excel export result, with fileNameBase supplying the name's base
 * part.
 */
using BrameLor.Application.TimeTracking.Common;

namespace BrameLor.Application.TimeTracking.Exports;

public interface ITimeTrackingExcelExportService
{
    Task<TimeTrackingExcelExportResult> ExportTimeReportAsync(TimeReportDto report, string fileNameBase, CancellationToken cancellationToken = default);
}
