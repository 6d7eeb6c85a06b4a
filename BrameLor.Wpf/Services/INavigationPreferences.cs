namespace BrameLor.Wpf.Services;

/// <summary>Вкл/выкл правого клика для «назад».</summary>
public interface INavigationPreferences
{
    /// <summary>
    /// Changed lets open windows react without a restart.
    /// </summary>
    bool RightClickBackEnabled { get; set; }

    event EventHandler? Changed;
}
