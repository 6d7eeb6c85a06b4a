/*
 * Immutable record of a window title broken into its file name parts.
 */
namespace BrameLor.Wpf.Services.TimeTracking;

public record ParsedWindowFile(
    string RawTitle,
    string FileName,
    string BaseNameWithoutExtension,
    bool HasExtension);
