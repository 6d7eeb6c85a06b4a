namespace BrameLor.Wpf.Services.Updates;

/// <summary>
/// Checks the update server, downloads a new version and installs it on restart.
/// </summary>
public interface IUpdateService
{
    Version CurrentVersion { get; }
    Version? AvailableVersion { get; }
    UpdateStatus Status { get; }
    Task InitializeAsync();
    Task<bool> CheckForUpdatesAsync();
    Task<bool> DownloadUpdateAsync();
    Task ApplyUpdateAndRestartAsync();
}
