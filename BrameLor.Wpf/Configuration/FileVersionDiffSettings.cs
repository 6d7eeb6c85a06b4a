namespace BrameLor.Wpf.Configuration;

/// <summary>
/// Ограничения для вычисления текстового diff тяжёлых документов на клиенте (см. appsettings FileVersionDiff).
/// </summary>
public sealed class FileVersionDiffSettings
{
    /// <summary>
    /// The Min and Absolute constants give the range the configured values are expected to stay
    /// within: 1 to 200 MB of bytes, 10,000 to 50,000,000 chars.
    /// </summary>
    public const string SectionName = "FileVersionDiff";

    /// <summary>Оба байта заданы и не больше этого значения — текст для diff документа можно извлекать в пуле потоков.</summary>
    public const int DefaultMaxDocumentBytesForExtraction = 12 * 1024 * 1024;
    public const int MinMaxDocumentBytesForExtraction = 1 * 1024 * 1024;
    public const int AbsoluteMaxDocumentBytesForExtraction = 200 * 1024 * 1024;

    /// <summary>Верхняя граница длины строки для DiffPlex в документном diff.</summary>
    public const int DefaultMaxExtractedTextChars = 10_000_000;
    public const int MinMaxExtractedTextChars = 10_000;
    public const int AbsoluteMaxExtractedTextChars = 50_000_000;

    /// <summary>
    /// An int holds these limits; the 200 MB ceiling (209,715,200) stays well below int.MaxValue.
    /// </summary>
    public int MaxDocumentBytesForExtraction { get; set; } = DefaultMaxDocumentBytesForExtraction;

    public int MaxExtractedTextChars { get; set; } = DefaultMaxExtractedTextChars;
}
