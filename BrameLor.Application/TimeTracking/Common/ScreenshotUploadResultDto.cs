/*
 * Describes a screenshot after upload: its storage path, file name, size and upload time.
 */
namespace BrameLor.Application.TimeTracking.Common;

public class ScreenshotUploadResultDto
{
    public string NasPath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public DateTime UploadedAt { get; set; }
}
