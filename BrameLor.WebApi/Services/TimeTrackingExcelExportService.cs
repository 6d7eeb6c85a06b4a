using BrameLor.Application.TimeTracking.Common;
using BrameLor.Application.TimeTracking.Exports;
using ClosedXML.Excel;

namespace BrameLor.WebApi.Services;

/// <summary>
/// Writes a time report as an xlsx workbook (ClosedXML): a sheet of its entries, one row each, with
/// the report's totals under them, and a sheet of the per-task totals.
/// </summary>
public class TimeTrackingExcelExportService : ITimeTrackingExcelExportService
{
    private static readonly string[] EntryColumns =
    [
        "Начало", "Окончание", "Минут", "Сотрудник", "Задача", "Название задачи", "Проект", "Активность, %",
        "Зачтено, %", "Способ назначения", "Обоснование", "Файл", "Активное окно", "Скриншотов"
    ];

    private static readonly string[] TaskColumns = ["Задача", "Название задачи", "Часов", "Средняя активность, %", "Записей"];

    public Task<TimeTrackingExcelExportResult> ExportTimeReportAsync(TimeReportDto report, string fileNameBase, CancellationToken cancellationToken = default)
    {
        using var workbook = new XLWorkbook();

        var entries = workbook.Worksheets.Add("Записи");
        WriteHeader(entries, EntryColumns);
        var row = 2;
        foreach (var e in report.Entries)
        {
            // The order must match EntryColumns one for one. A column added to only one of them
            // shifts every later cell.
            object?[] values =
            [
                e.StartTime, e.EndTime, e.DurationMinutes, e.UserName, e.TaskReadableId, e.TaskTitle, e.ProjectName,
                e.ActivityLevel, e.CreditedPercent, e.AssignmentMethod, e.AssignmentReason, e.SourceFileName,
                e.ActiveWindowTitle, e.Screenshots.Count
            ];
            WriteRow(entries, row++, values);
        }
        // This leaves one blank row before the totals. With three entries in rows 2–4, row 5 is
        // blank and the totals go in rows 6 and 7.
        row++;
        WriteRow(entries, row++, ["Всего часов", Math.Round(report.TotalHours, 2)]);
        WriteRow(entries, row, ["Средняя активность, %", Math.Round(report.AverageActivityLevel, 1)]);
        // Only the start and end columns get the date format, which applies to the whole column,
        // header included.
        entries.Columns(1, 2).Style.DateFormat.Format = "yyyy-MM-dd HH:mm";
        entries.Columns().AdjustToContents();

        var tasks = workbook.Worksheets.Add("По задачам");
        WriteHeader(tasks, TaskColumns);
        row = 2;
        // Tasks are listed by total hours, largest first.
        foreach (var t in report.TimeByTask.Values.OrderByDescending(t => t.TotalHours))
            WriteRow(tasks, row++, [t.TaskReadableId, t.TaskTitle, Math.Round(t.TotalHours, 2), Math.Round(t.AverageActivityLevel, 1), t.EntriesCount]);
        tasks.Columns().AdjustToContents();

        using var output = new MemoryStream();
        workbook.SaveAs(output);
        // ToArray copies the bytes before the stream and workbook are disposed.
        return Task.FromResult(new TimeTrackingExcelExportResult { Data = output.ToArray(), FileName = fileNameBase + ".xlsx" });
    }

    private static void WriteHeader(IXLWorksheet sheet, string[] columns)
    {
        for (var c = 0; c < columns.Length; c++)
            sheet.Cell(1, c + 1).Value = columns[c];
        sheet.Row(1).Style.Font.Bold = true;
    }

    private static void WriteRow(IXLWorksheet sheet, int row, object?[] values)
    {
        for (var c = 0; c < values.Length; c++)
            sheet.Cell(row, c + 1).Value = XLCellValue.FromObject(values[c]);
    }
}
