using BrameLor.Wpf.Configuration;
using DiffPlex;
using DiffPlex.Chunkers;
using Microsoft.Extensions.Options;

namespace BrameLor.Wpf.Services;

/// <summary>
/// Line diff of two versions with DiffPlex. Text files are compared as they are; documents by the
/// text <see cref="IDocumentTextExtractor"/> reads from them, within the FileVersionDiff limits.
/// </summary>
public sealed class FileDiffService : IFileDiffService
{
    /// <summary>Files compared and previewed as plain text.</summary>
    public static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".log", ".md", ".xml", ".json", ".csv", ".cs", ".xaml", ".js", ".ts", ".html", ".htm", ".css",
        ".sql", ".ini", ".config", ".yaml", ".yml", ".ps1", ".bat", ".cmd", ".sh", ".py", ".java", ".c", ".h",
        ".cpp", ".csproj", ".sln", ".props",
    };

    private readonly IDocumentTextExtractor _extractor;
    private readonly FileVersionDiffSettings _settings;

    public FileDiffService(IDocumentTextExtractor extractor, IOptions<FileVersionDiffSettings> settings)
    {
        _extractor = extractor;
        _settings = settings.Value;
    }

    public bool CanDiff(string fileName) =>
        TextExtensions.Contains(Path.GetExtension(fileName)) || IsDocumentFormat(fileName);

    public bool IsDocumentFormat(string fileName) => _extractor.CanExtractText(fileName);

    public Task<FileDiffResult> ComputeDocumentDiffAsync(byte[] oldContent, byte[] newContent, string fileName, CancellationToken cancellationToken = default) =>
        Task.Run(() => DiffDocuments(oldContent, newContent, fileName), cancellationToken);

    public FileDiffResult ComputeDocumentDiff(byte[] oldContent, byte[] newContent, string fileName) =>
        DiffDocuments(oldContent, newContent, fileName);

    public FileDiffResult ComputeTextDiff(string oldText, string newText, string fileName)
    {
        // Whitespace and case are not ignored. Whole lines are compared, so one changed character
        // counts as one removed and one added line.
        var diff = Differ.Instance.CreateDiffs(oldText, newText, false, false, LineChunker.Instance);
        return new FileDiffResult
        {
            OldText = oldText,
            NewText = newText,
            AddedLines = diff.DiffBlocks.Sum(b => b.InsertCountB),
            RemovedLines = diff.DiffBlocks.Sum(b => b.DeleteCountA),
        };
    }

    /// <summary>
    /// Throws InvalidOperationException past the size limits and InvalidDataException when no text
    /// can be read from a non-empty version (damaged, encrypted or unreadable).
    /// </summary>
    private FileDiffResult DiffDocuments(byte[] oldContent, byte[] newContent, string fileName)
    {
        // The setting is clamped to fixed bounds, so a zero or huge value still gives a usable
        // cap. The message shows whole MB, rounded down: 10,485,760 bytes gives 10.
        var maxBytes = Math.Clamp(_settings.MaxDocumentBytesForExtraction,
            FileVersionDiffSettings.MinMaxDocumentBytesForExtraction, FileVersionDiffSettings.AbsoluteMaxDocumentBytesForExtraction);
        // Size is checked before extraction, so an oversized document is never parsed.
        if (oldContent.Length > maxBytes || newContent.Length > maxBytes)
            throw new InvalidOperationException(
                $"Документ больше {maxBytes / (1024 * 1024)} МБ: текст для сравнения не извлекается.");

        var oldText = Extract(oldContent, fileName);
        var newText = Extract(newContent, fileName);

        var maxChars = Math.Clamp(_settings.MaxExtractedTextChars,
            FileVersionDiffSettings.MinMaxExtractedTextChars, FileVersionDiffSettings.AbsoluteMaxExtractedTextChars);
        // This limit bounds the line diff, whose cost grows with text length.
        if (oldText.Length > maxChars || newText.Length > maxChars)
            throw new InvalidOperationException($"Текст документа длиннее {maxChars:N0} символов: сравнение недоступно.");

        return ComputeTextDiff(oldText, newText, fileName);
    }

    private string Extract(byte[] content, string fileName)
    {
        var text = _extractor.ExtractText(content, fileName);
        // Empty text from empty bytes is a valid empty version. Empty text from non-empty bytes
        // means extraction failed, because the extractor returns empty instead of throwing.
        if (text.Length == 0 && content.Length > 0)
            throw new InvalidDataException($"Не удалось извлечь текст из «{fileName}»: файл повреждён, зашифрован или его формат не читается.");
        return text;
    }
}
