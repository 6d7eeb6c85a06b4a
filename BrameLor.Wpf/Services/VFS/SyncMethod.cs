namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Способ синхронизации файла с сервером
/// </summary>
public enum SyncMethod
{
    /// <summary>
    /// Полная передача файла через UploadVfsFile
    /// </summary>
    FullTransfer = 0,
    
    /// <summary>
    /// Дельта-синхронизация через rsync (только изменения)
    /// </summary>
    DeltaSync = 1
}
