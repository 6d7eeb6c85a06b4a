namespace BrameLor.Wpf.Services.ML;

/// <summary>
/// Аргументы события изменения статуса обучения
/// </summary>
public class MlTrainingStatusEventArgs : EventArgs
{
    /// <summary>
    /// Обучение в процессе
    /// </summary>
    public bool IsTraining { get; init; }

    /// <summary>
    /// Сообщение о результате обучения
    /// </summary>
    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// Аргументы события изменения статуса синхронизации
/// </summary>
public class MlSyncStatusEventArgs : EventArgs
{
    /// <summary>
    /// Синхронизация в процессе
    /// </summary>
    public bool IsSyncing { get; init; }

    /// <summary>
    /// Сообщение о результате синхронизации
    /// </summary>
    public string Message { get; init; } = string.Empty;
}
