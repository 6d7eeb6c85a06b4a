using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using ExcelDataReader;
using OpenMcdf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace BrameLor.Wpf.Services;

/// <summary>
/// Text of .docx and .odt/.ods (their XML parts), .xls/.xlsx (ExcelDataReader, one "[sheet]" line
/// then a tab-separated line per row), .pdf (PdfPig, page by page), legacy Word .doc (its piece
/// table, read from the compound file with OpenMcdf) and .rtf. Paragraphs and rows end lines, table
/// cells are separated by tabs, and every line loses its trailing blanks.
/// </summary>
public sealed class DocumentTextExtractor : IDocumentTextExtractor
{
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".docx", ".odt", ".ods", ".xls", ".xlsx", ".pdf", ".doc", ".rtf"
    };

    static DocumentTextExtractor()
    {
        // Legacy .xls, .doc and .rtf name Windows code pages, which .NET has only through this provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public bool CanExtractText(string fileName) => Extensions.Contains(Path.GetExtension(fileName));

    public string ExtractText(byte[] content, string fileName)
    {
        try
        {
            var text = Path.GetExtension(fileName).ToLowerInvariant() switch
            {
                ".docx" => ZipPartText(content, "word/document.xml"),
                ".odt" or ".ods" => ZipPartText(content, "content.xml"),
                ".xls" or ".xlsx" => SpreadsheetText(content),
                ".pdf" => PdfText(content),
                ".doc" => WordBinaryText(content),
                ".rtf" => RtfText(Encoding.Latin1.GetString(content)),
                _ => string.Empty,
            };
            var lines = text.Replace("\r\n", "\n").Split('\n').Select(l => l.TrimEnd());
            return string.Join('\n', lines).Trim('\n');
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private static string ZipPartText(byte[] content, string partName)
    {
        using var zip = new ZipArchive(new MemoryStream(content), ZipArchiveMode.Read);
        using var part = zip.GetEntry(partName)?.Open() ?? throw new InvalidDataException(partName);
        return XmlText(part);
    }

    private const string OdfTextNamespace = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";

    /// <summary>
    /// Walks WordprocessingML or OpenDocument XML: text of w:t runs and of ODF paragraphs; p/h end
    /// a line (a space inside a table cell), tc/table-cell end with a tab, tr/table-row end a line.
    /// Field codes, deleted text and the fallback copies of markup-compatibility blocks are left out.
    /// </summary>
    private static string XmlText(Stream xml)
    {
        var text = new StringBuilder();
        var elements = new Stack<(string Name, string Namespace)>();
        var cellDepth = 0;
        var odfParagraphs = 0;
        var fallback = 0;
        using var reader = XmlReader.Create(xml, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
        while (reader.Read())
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    var name = reader.LocalName;
                    if (fallback == 0)
                    {
                        switch (name)
                        {
                            case "tab": text.Append('\t'); break;
                            case "br" or "cr" or "line-break": text.Append('\n'); break;
                            case "s" when reader.NamespaceURI == OdfTextNamespace:
                                text.Append(' ', int.TryParse(reader.GetAttribute("c", OdfTextNamespace), out var n) ? n : 1);
                                break;
                            case "tc" or "table-cell" or "covered-table-cell":
                                cellDepth++;
                                if (reader.IsEmptyElement)
                                    EndCell();
                                break;
                        }
                    }
                    if (reader.IsEmptyElement)
                        break;
                    elements.Push((name, reader.NamespaceURI));
                    if (name == "Fallback")
                        fallback++;
                    if (name is "p" or "h" && reader.NamespaceURI == OdfTextNamespace)
                        odfParagraphs++;
                    break;
                case XmlNodeType.EndElement:
                    var (ended, ns) = elements.Pop();
                    if (ended == "Fallback")
                        fallback--;
                    if (ended is "p" or "h" && ns == OdfTextNamespace)
                        odfParagraphs--;
                    if (fallback > 0)
                        break;
                    switch (ended)
                    {
                        case "p" or "h": text.Append(cellDepth > 0 ? ' ' : '\n'); break;
                        case "tc" or "table-cell" or "covered-table-cell": EndCell(); break;
                        case "tr" or "table-row": text.Append('\n'); break;
                    }
                    break;
                case XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.SignificantWhitespace or XmlNodeType.Whitespace:
                    if (fallback == 0 && elements.TryPeek(out var parent) && (parent.Name == "t" || odfParagraphs > 0))
                        text.Append(reader.Value);
                    break;
            }
        }
        return text.ToString();

        void EndCell()
        {
            cellDepth--;
            if (text.Length > 0 && text[^1] == ' ')
                text.Length--;
            text.Append('\t');
        }
    }

    private static string SpreadsheetText(byte[] content)
    {
        var text = new StringBuilder();
        using var reader = ExcelReaderFactory.CreateReader(new MemoryStream(content));
        do
        {
            text.Append('[').Append(reader.Name).Append("]\n");
            while (reader.Read())
            {
                var cells = Enumerable.Range(0, reader.FieldCount)
                    .Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                var row = string.Join('\t', cells).TrimEnd('\t');
                if (row.Length > 0)
                    text.Append(row).Append('\n');
            }
        } while (reader.NextResult());
        return text.ToString();
    }

    private static string PdfText(byte[] content)
    {
        using var document = PdfDocument.Open(content);
        return string.Join('\n', document.GetPages().Select(page => ContentOrderTextExtractor.GetText(page)));
    }

    /// <summary>
    /// Word 97–2003: the FIB in the WordDocument stream points (fcClx) into the table stream at the
    /// piece table, whose pieces hold the text as cp1252 bytes or UTF-16; the main text is its first
    /// ccpText characters. Paragraph and cell marks become line ends and tabs, field codes
    /// (0x13 code 0x14 result 0x15) keep their result only.
    /// </summary>
    private static string WordBinaryText(byte[] content)
    {
        using var root = RootStorage.Open(new MemoryStream(content));
        var word = ReadStream(root, "WordDocument");
        var flags = BitConverter.ToUInt16(word, 0x0A);
        if (BitConverter.ToUInt16(word, 0) != 0xA5EC || (flags & 0x0100) != 0)
            return string.Empty; // not a Word document, or encrypted
        var table = ReadStream(root, (flags & 0x0200) != 0 ? "1Table" : "0Table");

        var csw = BitConverter.ToUInt16(word, 0x20);
        var fibRgLw = 0x22 + csw * 2 + 2;
        var ccpText = BitConverter.ToInt32(word, fibRgLw + 3 * 4);
        var fibRgFcLcb = fibRgLw + BitConverter.ToUInt16(word, fibRgLw - 2) * 4 + 2;
        var fcClx = BitConverter.ToInt32(word, fibRgFcLcb + 33 * 8);

        var pos = fcClx;
        while (table[pos] == 0x01) // Prc: formatting, skipped
            pos += 3 + BitConverter.ToInt16(table, pos + 1);
        var lcb = BitConverter.ToInt32(table, pos + 1);
        var plc = pos + 5;
        var pieces = (lcb - 4) / 12;

        var text = new StringBuilder();
        for (var i = 0; i < pieces && text.Length < ccpText; i++)
        {
            var count = BitConverter.ToInt32(table, plc + (i + 1) * 4) - BitConverter.ToInt32(table, plc + i * 4);
            var fc = BitConverter.ToUInt32(table, plc + (pieces + 1) * 4 + i * 8 + 2);
            var offset = (int)(fc & 0x3FFFFFFF);
            text.Append((fc & 0x40000000) != 0
                ? Encoding.GetEncoding(1252).GetString(word, offset / 2, count)
                : Encoding.Unicode.GetString(word, offset, count * 2));
        }
        if (text.Length > ccpText)
            text.Length = ccpText;

        var result = new StringBuilder();
        var fields = new Stack<bool>(); // per open field: still in its code part
        foreach (var c in text.ToString())
        {
            switch (c)
            {
                case '\x13': fields.Push(true); continue;
                case '\x14': if (fields.Count > 0) { fields.Pop(); fields.Push(false); } continue;
                case '\x15': if (fields.Count > 0) fields.Pop(); continue;
            }
            if (fields.Contains(true))
                continue;
            switch (c)
            {
                case '\r' or '\x0B' or '\x0C': result.Append('\n'); break;
                case '\x07': result.Append('\t'); break;
                case '\x1E': result.Append('-'); break;
                case '\t': result.Append(c); break;
                case < ' ': break;
                default: result.Append(c); break;
            }
        }
        return result.ToString();
    }

    private static byte[] ReadStream(RootStorage root, string name)
    {
        using var stream = root.OpenStream(name);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    private static readonly HashSet<string> RtfSkippedDestinations = new(StringComparer.Ordinal)
    {
        "fonttbl", "colortbl", "stylesheet", "info", "pict", "object", "header", "footer", "headerl", "headerr",
        "headerf", "footerl", "footerr", "footerf", "themedata", "colorschememapping", "latentstyles", "datastore",
        "listtable", "listoverridetable", "rsidtbl", "generator", "xmlnstbl", "fldinst", "filetbl", "revtbl",
    };

    /// <summary>
    /// RTF: groups of skipped destinations (font and colour tables, pictures, "\*" groups, field
    /// instructions) are dropped; \par and \line end lines, \tab and \cell give tabs, \row ends a
    /// line; \'hh bytes decode with the document's \ansicpg code page and \uN with its \uc fallback.
    /// </summary>
    private static string RtfText(string rtf)
    {
        var text = new StringBuilder();
        var bytes = new List<byte>();
        var skip = new Stack<(bool Skip, int Uc)>();
        bool skipping = false;
        var uc = 1;
        var fallbackLeft = 0;
        var codePage = 1252;

        void FlushBytes()
        {
            if (bytes.Count == 0)
                return;
            if (!skipping)
                text.Append(Encoding.GetEncoding(codePage).GetString(bytes.ToArray()));
            bytes.Clear();
        }

        void Emit(string s)
        {
            FlushBytes();
            if (fallbackLeft > 0) { fallbackLeft--; return; }
            if (!skipping) text.Append(s);
        }

        for (var i = 0; i < rtf.Length; i++)
        {
            var c = rtf[i];
            if (c == '{') { FlushBytes(); skip.Push((skipping, uc)); continue; }
            if (c == '}') { FlushBytes(); if (skip.Count > 0) (skipping, uc) = skip.Pop(); continue; }
            if (c is '\r' or '\n') continue;
            if (c != '\\') { Emit(c.ToString()); continue; }
            if (++i >= rtf.Length) break;

            c = rtf[i];
            if (c == '\'' && i + 2 < rtf.Length)
            {
                var hex = byte.Parse(rtf.AsSpan(i + 1, 2), NumberStyles.HexNumber);
                i += 2;
                if (fallbackLeft > 0) fallbackLeft--;
                else bytes.Add(hex);
                continue;
            }
            if (!char.IsAsciiLetter(c))
            {
                switch (c)
                {
                    case '*': skipping = true; break;
                    case '\r' or '\n': Emit("\n"); break;
                    case '~': Emit(" "); break;
                    case '_': Emit("-"); break;
                    case '\\' or '{' or '}': Emit(c.ToString()); break;
                }
                continue;
            }

            var start = i;
            while (i < rtf.Length && char.IsAsciiLetter(rtf[i])) i++;
            var word = rtf[start..i];
            var paramStart = i;
            if (i < rtf.Length && rtf[i] == '-') i++;
            while (i < rtf.Length && char.IsAsciiDigit(rtf[i])) i++;
            int? param = i > paramStart && int.TryParse(rtf.AsSpan(paramStart, i - paramStart), out var p) ? p : null;
            if (i >= rtf.Length || rtf[i] != ' ') i--; // a space after a control word belongs to it

            switch (word)
            {
                case "par" or "line" or "row" or "sect" or "page": Emit("\n"); break;
                case "tab" or "cell": Emit("\t"); break;
                case "u" when param is not null:
                    fallbackLeft = 0;
                    Emit(((char)(param < 0 ? param + 65536 : param)).ToString());
                    fallbackLeft = uc;
                    break;
                case "uc": uc = param ?? 1; break;
                case "ansicpg": codePage = param ?? 1252; break;
                default:
                    if (RtfSkippedDestinations.Contains(word)) { FlushBytes(); skipping = true; }
                    break;
            }
        }
        FlushBytes();
        return text.ToString();
    }
}
