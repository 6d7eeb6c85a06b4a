using BrameLor.Wpf.Services;

namespace BrameLor.Wpf.ViewModels.Widgets;

/// <summary>
/// ViewModel для неизвестного виджета.
/// Используется при попытке загрузить виджет с неизвестным типом.
/// </summary>
public class MainDashboardUnknownWidgetViewModel : MainDashboardWidgetViewModelBase
{
    /// <summary>
    /// Инициализирует новый экземпляр класса <see cref="MainDashboardUnknownWidgetViewModel"/>.
    /// </summary>
    /// <param name="widgetModel">Модель виджета.</param>
    public MainDashboardUnknownWidgetViewModel(MainDashboardWidgetModel widgetModel)
        : base(widgetModel)
    {
    }
}
