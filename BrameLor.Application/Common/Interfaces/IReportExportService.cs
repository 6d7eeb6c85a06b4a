/*
 * Exports an untyped report object to Excel, PDF or CSV under the given file name, each returning
 * a string result.
 */
namespace BrameLor.Application.Common.Interfaces;

public interface IReportExportService
{
    Task<string> ExportToExcelAsync(object reportData, string fileName, CancellationToken cancellationToken = default);
    Task<string> ExportToPdfAsync(object reportData, string fileName, CancellationToken cancellationToken = default);
    Task<string> ExportToCsvAsync(object reportData, string fileName, CancellationToken cancellationToken = default);
}
