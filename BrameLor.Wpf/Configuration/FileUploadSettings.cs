namespace BrameLor.Wpf.Configuration;

/// <summary>
/// Bound from the "FileUpload" configuration section; the limit is in bytes.
/// </summary>
public sealed class FileUploadSettings
{
    public const string SectionName = "FileUpload";
    /// <summary>Верхняя граница размера файла при создании/загрузке (байты), 1 ГБ.</summary>
    public const long DefaultMaxFileSizeBytes = 1024L * 1024L * 1024L;

    /// <summary>
    /// Default is 1024³ = 1,073,741,824 bytes.
    /// </summary>
    public long MaxFileSizeBytes { get; set; } = DefaultMaxFileSizeBytes;
}
