using System;
using System.Windows.Forms;

namespace BrameLor.Wpf.Services;

/// <summary>
/// Сервис для управления иконкой в системном трее
/// </summary>
public interface ITrayIconService : IDisposable
{
    /// <summary>Событие двойного клика по иконке в трее</summary>
    event EventHandler? TrayIconDoubleClicked;
    
    /// <summary>Событие восстановления окна из трея</summary>
    event EventHandler? ShowRequested;
    
    /// <summary>Событие запроса выхода из приложения</summary>
    event EventHandler? ExitRequested;
    
    /// <summary>Событие клика по всплывающему уведомлению</summary>
    event EventHandler? BalloonTipClicked;
    
    /// <summary>Инициализирует иконку в трее</summary>
    void Initialize();
    
    /// <summary>Отображает иконку в трее</summary>
    void Show();
    
    /// <summary>Скрывает иконку в трее</summary>
    void Hide();
    
    /// <summary>Отображает всплывающее уведомление</summary>
    void ShowBalloonTip(string title, string text, ToolTipIcon icon = ToolTipIcon.Info, int timeout = 3000);
    
    /// <summary>Проверяет, добавлена ли программа в автозагрузку</summary>
    bool IsAutoStartEnabled();
    
    /// <summary>Устанавливает автозагрузку</summary>
    void SetAutoStart(bool enable, bool minimized = true);
}
