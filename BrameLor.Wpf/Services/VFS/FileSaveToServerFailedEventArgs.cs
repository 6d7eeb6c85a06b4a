namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// A file written on the drive could not be saved to the server; UserMessage says why.
/// </summary>
public class FileSaveToServerFailedEventArgs : EventArgs
{
    public string VirtualPath { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public string UserMessage { get; init; } = string.Empty;
}
