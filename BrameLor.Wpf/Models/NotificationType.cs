namespace BrameLor.Wpf.Models;

/// <summary>
/// Базовые типы уведомлений для локального toast и консоли.
/// </summary>
public enum NotificationType
{
    /// <summary>
    /// Информационное сообщение.
    /// </summary>
    Information,

    /// <summary>
    /// Успешная операция.
    /// </summary>
    Success,

    /// <summary>
    /// Ошибка.
    /// </summary>
    Error
}
