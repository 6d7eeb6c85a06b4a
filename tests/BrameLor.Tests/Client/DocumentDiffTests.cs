using System.IO.Compression;
using System.Text;
using BrameLor.Wpf.Configuration;
using BrameLor.Wpf.Services;
using ClosedXML.Excel;
using Microsoft.Extensions.Options;
using OpenMcdf;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace BrameLor.Tests.Client;

public class DocumentDiffTests
{
    private readonly DocumentTextExtractor _extractor = new();

    /// <summary>
    /// Tests pass the minimum setting to reach the size check with a small array.
    /// </summary>
    private FileDiffService Diff(int maxBytes = FileVersionDiffSettings.DefaultMaxDocumentBytesForExtraction) =>
        new(_extractor, Options.Create(new FileVersionDiffSettings { MaxDocumentBytesForExtraction = maxBytes }));

    private const string W = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"";

    private static byte[] Zip(string part, string xml)
    {
        var bytes = new MemoryStream();
        // The zip must be disposed before ToArray, because the archive's central directory is
        // written on dispose.
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry(part).Open()))
            writer.Write(xml);
        return bytes.ToArray();
    }

    private static byte[] Docx(params string[] paragraphs) => Zip("word/document.xml",
        $"<w:document {W}><w:body>{string.Concat(paragraphs.Select(p => $"<w:p><w:r><w:t>{p}</w:t></w:r></w:p>"))}</w:body></w:document>");

    /// <summary>
    /// A field's instrText is dropped, w:tab becomes a tab, the cells of a row are joined by tabs,
    /// and a cell's two paragraphs are joined by a space. In the ODS case, text:s with c="2" gives
    /// two spaces and the empty trailing cell adds nothing.
    /// </summary>
    [Theory]
    [InlineData("plan.docx", "word/document.xml",
        $"<w:document {W}><w:body><w:p><w:r><w:t xml:space=\"preserve\">Смета </w:t></w:r><w:r><w:instrText>PAGE</w:instrText><w:t>№1</w:t><w:tab/><w:t>итог</w:t></w:r></w:p>" +
        "<w:tbl><w:tr><w:tc><w:p><w:r><w:t>Кирпич</w:t></w:r></w:p></w:tc><w:tc><w:p><w:r><w:t>12</w:t></w:r></w:p><w:p><w:r><w:t>шт</w:t></w:r></w:p></w:tc></w:tr></w:tbl></w:body></w:document>",
        "Смета №1\tитог\nКирпич\t12 шт")]
    [InlineData("plan.ods", "content.xml",
        "<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\"><office:body><office:spreadsheet><table:table>" +
        "<table:table-row><table:table-cell><text:p>Кирпич<text:s text:c=\"2\"/>красный</text:p></table:table-cell><table:table-cell><text:p>12</text:p></table:table-cell><table:table-cell/></table:table-row>" +
        "</table:table></office:spreadsheet></office:body></office:document-content>",
        "Кирпич  красный\t12")]
    public void Office_xml_documents_give_their_paragraphs_and_table_rows(string fileName, string part, string xml, string expected) =>
        Assert.Equal(expected, _extractor.ExtractText(Zip(part, xml), fileName));

    [Fact]
    public void Rtf_gives_its_text_in_its_code_page_without_tables_and_hidden_groups()
    {
        var rtf = @"{\rtf1\ansi\ansicpg1251{\fonttbl{\f0 Arial;}}{\*\generator Word;}\uc1 \f0 \'cf\'eb\'e0\'ed \u8470?5\par" +
                  @"{\field{\*\fldinst HYPERLINK x}{\fldrslt \'f1\'f1\'fb\'eb\'ea\'e0}}\tab \{1\}\par}";

        Assert.Equal("План №5\nссылка\t{1}", _extractor.ExtractText(Encoding.ASCII.GetBytes(rtf), "plan.rtf"));
    }

    [Fact]
    public void Spreadsheets_give_a_line_per_sheet_and_row()
    {
        // Row 2 is left empty and gives no line, so "Итого" comes straight after "Кирпич\t12". The
        // sheet name comes first, in brackets.
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Смета");
        sheet.Cell(1, 1).Value = "Кирпич";
        sheet.Cell(1, 2).Value = 12;
        sheet.Cell(3, 1).Value = "Итого";
        var bytes = new MemoryStream();
        workbook.SaveAs(bytes);

        Assert.Equal("[Смета]\nКирпич\t12\nИтого", _extractor.ExtractText(bytes.ToArray(), "plan.xlsx"));
    }

    [Fact]
    public void Pdf_gives_the_text_of_its_pages()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // Each page becomes one line.
        builder.AddPage(595, 842).AddText("Estimate 12", 12, new PdfPoint(50, 700), font);
        builder.AddPage(595, 842).AddText("Total", 12, new PdfPoint(50, 700), font);

        Assert.Equal("Estimate 12\nTotal", _extractor.ExtractText(builder.Build(), "plan.pdf"));
    }

    /// <summary>A Word 97 file: FIB, a cp1252 piece and a UTF-16 piece with cell marks and a field.</summary>
    [Fact]
    public void Word_97_documents_give_their_piece_table_text()
    {
        const string ansi = "Plan\r", unicode = "Кирпич\x07" + "12\x07\x13 PAGE \x14" + "1\x15\r";
        // The cp1252 piece sits at 0x400 and the UTF-16 piece at 0x500 of this stream.
        var word = new byte[0x600];
        BitConverter.TryWriteBytes(word.AsSpan(0), (ushort)0xA5EC);
        BitConverter.TryWriteBytes(word.AsSpan(0x0A), (ushort)0x0200); // the table stream is 1Table
        BitConverter.TryWriteBytes(word.AsSpan(0x20), (ushort)14);
        BitConverter.TryWriteBytes(word.AsSpan(0x3E), (ushort)22);
        BitConverter.TryWriteBytes(word.AsSpan(0x4C), ansi.Length + unicode.Length); // ccpText
        BitConverter.TryWriteBytes(word.AsSpan(0x98), (ushort)93);
        BitConverter.TryWriteBytes(word.AsSpan(0x1A2), 0); // fcClx
        Encoding.Latin1.GetBytes(ansi).CopyTo(word, 0x400);
        Encoding.Unicode.GetBytes(unicode).CopyTo(word, 0x500);

        var table = new MemoryStream();
        var writer = new BinaryWriter(table);
        // One piece table: a type byte, then its length, 3 * 4 + 2 * 8 = 28. That is three 4-byte
        // character positions bounding two pieces, then two 8-byte descriptors.
        writer.Write((byte)0x02);
        writer.Write(3 * 4 + 2 * 8);
        foreach (var cp in new[] { 0, ansi.Length, ansi.Length + unicode.Length })
            writer.Write(cp);
        // The first offset is 0x400 doubled, with bit 0x40000000 set, which marks it as the cp1252
        // piece. The second is the plain offset of the UTF-16 text.
        foreach (var fc in new[] { 0x400 * 2 | 0x40000000, 0x500 })
        {
            writer.Write((ushort)0);
            writer.Write(fc);
            writer.Write((ushort)0);
        }

        var file = new MemoryStream();
        using (var root = RootStorage.Create(file, OpenMcdf.Version.V3, StorageModeFlags.LeaveOpen))
        {
            using (var stream = root.CreateStream("WordDocument"))
                stream.Write(word);
            using (var stream = root.CreateStream("1Table"))
                stream.Write(table.ToArray());
        }

        // Each \r becomes a line break except the last. The \x07 cell marks become tabs, and of
        // the field only its result "1" is kept.
        Assert.Equal("Plan\nКирпич\t12\t1", _extractor.ExtractText(file.ToArray(), "plan.doc"));
    }

    [Fact]
    public void A_damaged_document_gives_no_text()
    {
        // Bytes that are not an archive give an empty string rather than an exception.
        Assert.Equal(string.Empty, _extractor.ExtractText([1, 2, 3], "plan.docx"));
        Assert.False(_extractor.CanExtractText("plan.png"));
    }

    [Fact]
    public async Task Two_versions_of_a_document_are_compared_line_by_line()
    {
        var diff = Diff();
        Assert.True(diff.CanDiff("notes.txt") && !diff.IsDocumentFormat("notes.txt"));
        Assert.True(diff.CanDiff("plan.docx") && diff.IsDocumentFormat("plan.docx"));
        Assert.False(diff.CanDiff("photo.png"));

        var result = await diff.ComputeDocumentDiffAsync(Docx("Кирпич", "Цемент", "Песок"), Docx("Кирпич", "Бетон", "Песок", "Щебень"), "plan.docx");

        Assert.Equal("Кирпич\nЦемент\nПесок", result.OldText);
        Assert.Equal("Кирпич\nБетон\nПесок\nЩебень", result.NewText);
        // Цемент replaced by Бетон counts as one removed and one added line, and Щебень as a
        // second added line: (2, 1).
        Assert.Equal((2, 1), (result.AddedLines, result.RemovedLines));
    }

    [Fact]
    public async Task A_document_past_the_limits_or_without_readable_text_is_not_compared()
    {
        // A file over the limit throws InvalidOperationException, while bytes with no readable
        // text throw InvalidDataException.
        var big = new byte[1024 * 1024 + 1];
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Diff(FileVersionDiffSettings.MinMaxDocumentBytesForExtraction).ComputeDocumentDiffAsync(big, Docx("x"), "plan.docx"));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Diff().ComputeDocumentDiffAsync([1, 2, 3], Docx("x"), "plan.docx"));
    }
}
