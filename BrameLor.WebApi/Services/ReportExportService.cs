using System.Text.Json;
using BrameLor.Application.Common.Interfaces;
using ClosedXML.Excel;
using CsvHelper;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace BrameLor.WebApi.Services;

/// <summary>
/// Keeps a generated report's data as JSON in the reports folder (Reports:OutputPath) and writes it
/// out as an xlsx (ClosedXML), pdf (PDFsharp) or csv (CsvHelper) file there. The rows are the
/// data's "data" array (or the data itself when it is an array); the columns are their fields.
/// </summary>
public class ReportExportService : IReportExportService
{
    private readonly string _folder;
    private readonly string? _fontPath;

    public ReportExportService(IConfiguration configuration, IWebHostEnvironment environment)
    {
        _folder = Path.Combine(environment.ContentRootPath, configuration["Reports:OutputPath"] ?? "App_Data/reports");
        _fontPath = configuration["Reports:PdfFontPath"];
        // The folder is created once, here, so the save and export methods assume it exists.
        Directory.CreateDirectory(_folder);
    }

    public async Task<string> SaveDataAsync(Guid reportId, object? data, CancellationToken cancellationToken = default)
    {
        var path = DataPath(reportId);
        await using var stream = File.Create(path);
        // The Web options write camelCase names, so columns built from reloaded data are
        // camelCase.
        await JsonSerializer.SerializeAsync(stream, data, JsonSerializerOptions.Web, cancellationToken);
        return path;
    }

    /// <summary>The data kept for a report, or null when none was kept.</summary>
    public async Task<JsonElement?> LoadDataAsync(Guid reportId, CancellationToken cancellationToken = default)
    {
        var path = DataPath(reportId);
        if (!File.Exists(path))
            return null;
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<JsonElement>(stream, cancellationToken: cancellationToken);
    }

    public Task<string> ExportToExcelAsync(object reportData, string fileName, CancellationToken cancellationToken = default)
    {
        var (columns, rows) = ToTable(reportData);
        var path = OutputPath(fileName, ".xlsx");
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Отчет");
        for (var c = 0; c < columns.Count; c++)
            sheet.Cell(1, c + 1).Value = columns[c];
        sheet.Row(1).Style.Font.Bold = true;
        for (var r = 0; r < rows.Count; r++)
            for (var c = 0; c < columns.Count; c++)
                sheet.Cell(r + 2, c + 1).Value = rows[r][c].ValueKind switch
                {
                    JsonValueKind.Number => rows[r][c].GetDouble(),
                    JsonValueKind.True or JsonValueKind.False => rows[r][c].GetBoolean(),
                    _ => Text(rows[r][c])
                };
        sheet.Columns().AdjustToContents();
        workbook.SaveAs(path);
        return Task.FromResult(path);
    }

    public Task<string> ExportToCsvAsync(object reportData, string fileName, CancellationToken cancellationToken = default)
    {
        var (columns, rows) = ToTable(reportData);
        var path = OutputPath(fileName, ".csv");
        // The byte-order mark lets readers that guess the encoding, such as Excel, read Cyrillic
        // as UTF-8.
        using var csv = CsvWriter.ToFile(path, new CsvWriterOptions { WriteByteOrderMark = true });
        csv.WriteHeader(columns.ToArray());
        foreach (var row in rows)
            csv.WriteRecord(row.Select(Text).ToArray());
        return Task.FromResult(path);
    }

    public Task<string> ExportToPdfAsync(object reportData, string fileName, CancellationToken cancellationToken = default)
    {
        var (columns, rows) = ToTable(reportData);
        var path = OutputPath(fileName, ".pdf");
        SystemFontResolver.Install(_fontPath);
        using var document = new PdfDocument();
        document.Info.Title = Path.GetFileNameWithoutExtension(path);
        var font = new XFont(SystemFontResolver.Family, 8);
        var bold = new XFont(SystemFontResolver.Family, 8, XFontStyleEx.Bold);
        const double margin = 30, lineHeight = 14;
        PdfPage? page = null;
        XGraphics? graphics = null;
        var y = 0.0;
        // Row -1 is the header, which is drawn only at the top of the first page.
        for (var r = -1; r < rows.Count; r++)
        {
            // A page is added when none exists yet or when the last line passed the bottom margin.
            if (graphics == null || y > page!.Height.Point - margin)
            {
                graphics?.Dispose();
                page = document.AddPage();
                // 842 × 595 points is A4 in landscape.
                page.Width = XUnit.FromPoint(842);
                page.Height = XUnit.FromPoint(595);
                graphics = XGraphics.FromPdfPage(page);
                y = margin;
            }
            // Columns share the width equally. For example, 5 columns get (842 − 60) / 5 = 156.4
            // pt each. Math.Max avoids dividing by zero.
            var width = (page.Width.Point - 2 * margin) / Math.Max(columns.Count, 1);
            for (var c = 0; c < columns.Count; c++)
            {
                var text = r < 0 ? columns[c] : Text(rows[r][c]);
                var cellFont = r < 0 ? bold : font;
                // Each pass drops two characters and adds "…", a net loss of one. It stops once
                // the text fits 4 pt inside the cell or only one character is left.
                while (text.Length > 1 && graphics.MeasureString(text, cellFont).Width > width - 4)
                    text = text[..^2] + "…";
                // The baseline sits 4 pt above the bottom of the line.
                graphics.DrawString(text, cellFont, XBrushes.Black, new XPoint(margin + c * width, y + lineHeight - 4));
            }
            y += lineHeight;
        }
        graphics?.Dispose();
        document.Save(path);
        return Task.FromResult(path);
    }

    private string DataPath(Guid reportId) => Path.Combine(_folder, $"{reportId}.json");

    /// <summary>
    /// GetFileName keeps output inside the reports folder, and the extension is always the format's
    /// own.
    /// </summary>
    private string OutputPath(string fileName, string extension) =>
        Path.Combine(_folder, Path.ChangeExtension(Path.GetFileName(fileName), extension));

    private static string Text(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? string.Empty,
        JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
        _ => value.GetRawText()
    };

    private static (List<string> Columns, List<JsonElement[]> Rows) ToTable(object reportData)
    {
        var root = reportData is JsonElement element ? element : JsonSerializer.SerializeToElement(reportData, JsonSerializerOptions.Web);
        // The rows are the array itself, else the object's "data" array, else the single value as
        // one row.
        var items = root.ValueKind == JsonValueKind.Array ? root.EnumerateArray().ToList()
            : root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array
                ? data.EnumerateArray().ToList()
                : [root];
        // The columns are the union of all objects' field names in first-seen order. An absent
        // field becomes a default (Undefined) cell, which prints empty.
        var columns = items.Where(i => i.ValueKind == JsonValueKind.Object)
            .SelectMany(i => i.EnumerateObject().Select(p => p.Name)).Distinct().ToList();
        // When no item is an object, there is a single "value" column holding each item.
        if (columns.Count == 0)
            return (["value"], items.Select(i => new[] { i }).ToList());
        var rows = items.Select(i => columns
            .Select(c => i.ValueKind == JsonValueKind.Object && i.TryGetProperty(c, out var v) ? v : default)
            .ToArray()).ToList();
        return (columns, rows);
    }

    /// <summary>
    /// PDFsharp finds no fonts by itself off Windows: this resolver serves one TrueType file with
    /// Cyrillic glyphs (Reports:PdfFontPath, else DejaVu Sans or Arial from the system's fonts) for
    /// every face; bold is simulated.
    /// </summary>
    private sealed class SystemFontResolver(byte[] font) : IFontResolver
    {
        public const string Family = "Report";
        private static readonly object Lock = new();

        public static void Install(string? configuredPath)
        {
            lock (Lock)
            {
                // The resolver is installed once per process. A changed font path therefore takes
                // effect only after a restart.
                if (GlobalFontSettings.FontResolver is SystemFontResolver)
                    return;
                var path = new[]
                {
                    configuredPath,
                    "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
                    "/usr/share/fonts/TTF/DejaVuSans.ttf",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf")
                }.FirstOrDefault(File.Exists) ?? throw new InvalidOperationException("No TrueType font for PDF export: set Reports:PdfFontPath.");
                GlobalFontSettings.FontResolver = new SystemFontResolver(File.ReadAllBytes(path));
            }
        }

        /// <summary>
        /// Every family and style maps to the one face. The bold and italic flags make PDFsharp
        /// simulate those styles.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) =>
            new(Family, bold, italic);

        /// <summary>
        /// The same bytes are returned for every face name.
        /// </summary>
        public byte[] GetFont(string faceName) => font;
    }
}
