namespace BrameLor.Wpf.Services.Updates;

/// <summary>
/// Where the update service stands.
/// </summary>
public enum UpdateStatus
{
    Idle,
    Checking,
    NoUpdate,
    UpdateAvailable,
    Downloading,
    ReadyToInstall,
    Error,
}
