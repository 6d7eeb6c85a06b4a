using System.Text;
using BrameLor.Wpf.ViewModels.Projects.Files;

namespace BrameLor.Wpf.Services;

/// <summary>
/// Previews a file from its bytes: images as they are, text files decoded (byte-order mark, else
/// UTF-8, else Windows-1251), PDF and office documents as the text <see cref="IDocumentTextExtractor"/>
/// reads from them.
/// </summary>
public sealed class FilePreviewService : IFilePreviewService
{
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".ico",
    };

    private readonly IDocumentTextExtractor _extractor;

    public FilePreviewService(IDocumentTextExtractor extractor)
    {
        _extractor = extractor;
    }

    public bool CanPreview(string fileName) => TypeOf(fileName) != PreviewType.None;

    public async Task<PreviewResult> GeneratePreviewAsync(string fileName, byte[] content)
    {
        var type = TypeOf(fileName);
        return type switch
        {
            PreviewType.Image => new PreviewResult { Type = type, ImageData = content },
            PreviewType.Text => new PreviewResult { Type = type, Text = Decode(content) },
            PreviewType.Pdf or PreviewType.Office => new PreviewResult
            {
                Type = type,
                Text = await Task.Run(() => _extractor.ExtractText(content, fileName)),
            },
            _ => new PreviewResult { Type = PreviewType.None },
        };
    }

    private PreviewType TypeOf(string fileName)
    {
        var extension = Path.GetExtension(fileName);
        // Images are checked first, then plain text, so a text extension never reaches the
        // document extractor.
        if (ImageExtensions.Contains(extension))
            return PreviewType.Image;
        if (FileDiffService.TextExtensions.Contains(extension))
            return PreviewType.Text;
        if (!_extractor.CanExtractText(fileName))
            return PreviewType.None;
        return extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? PreviewType.Pdf : PreviewType.Office;
    }

    private static string Decode(byte[] content)
    {
        // When a byte-order mark is present, StreamReader picks the encoding from it and strips
        // the mark.
        if (content.AsSpan().StartsWith(Encoding.UTF8.Preamble) || content.AsSpan().StartsWith(Encoding.Unicode.Preamble)
            || content.AsSpan().StartsWith(Encoding.BigEndianUnicode.Preamble))
        {
            using var reader = new StreamReader(new MemoryStream(content), detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        }
        try
        {
            // Strict UTF-8 throws on invalid bytes, so non-UTF-8 text falls back to Windows-1251
            // instead of showing replacement characters.
            return new UTF8Encoding(false, true).GetString(content);
        }
        catch (DecoderFallbackException)
        {
            // Code page 1251 needs the code pages provider, and registering it here keeps it
            // available without depending on the extractor's static constructor.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1251).GetString(content);
        }
    }
}
