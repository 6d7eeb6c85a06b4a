/*
 * Whether a file can be previewed is decided by its name alone; generation receives the file's
 * full content as bytes.
 */
namespace BrameLor.Wpf.Services;

public interface IFilePreviewService
{
    bool CanPreview(string fileName);
    Task<PreviewResult> GeneratePreviewAsync(string fileName, byte[] content);
}
