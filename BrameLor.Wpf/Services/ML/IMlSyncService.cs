namespace BrameLor.Wpf.Services.ML;

/// <summary>
/// Sends local training samples to the server and fetches the latest shared model.
/// </summary>
public interface IMlSyncService
{
    event EventHandler<MlSyncStatusEventArgs>? SyncStatusChanged;
    Task SyncAsync();
    Task<bool> CheckAndDownloadLatestModelAsync();
}
