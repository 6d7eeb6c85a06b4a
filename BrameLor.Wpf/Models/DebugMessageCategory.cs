/*
 * Categories attached to each message passed to IDebugConsoleService.AddMessage; Info covers
 * general entries.
 */
namespace BrameLor.Wpf.Models;

public enum DebugMessageCategory
{
    Network,
    FileDownload,
    FileUpload,
    Cache,
    DeltaSync,
    Update,
    Info
}
