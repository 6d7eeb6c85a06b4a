using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows;
using BrameLor.Wpf.Services;

namespace BrameLor.Wpf.ViewModels;

/// <summary>
/// Базовый класс для ViewModels с поддержкой INotifyPropertyChanged
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    private string _title = string.Empty;
    private bool _isLoading;

    protected ViewModelBase()
    {
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Заголовок окна или вкладки
    /// </summary>
    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    /// <summary>
    /// Флаг загрузки данных (используется для показа loading animation)
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    /// <summary>
    /// Вызывает событие PropertyChanged для изменения свойства
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Устанавливает значение свойства и вызывает PropertyChanged если значение изменилось
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // An equal value raises no PropertyChanged and returns false. The default equality
        // comparer is used, so reference types are compared by their own Equals.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        // The event fires after the field is written, so handlers read the new value.
        OnPropertyChanged(propertyName);
        return true;
    }
}

/// <summary>
/// Общая основа для ViewModel виджетов dashboard.
/// Держит только состояние и загрузку данных; стили и отображение остаются в XAML.
/// </summary>
public abstract class MainDashboardWidgetViewModelBase : ViewModelBase
{
    /// <summary>
    /// Placement and title are read-only views of this model, so a widget's grid position comes
    /// from the model passed to the constructor.
    /// </summary>
    public MainDashboardWidgetModel MainDashboardWidgetModel { get; }

    public int Row => MainDashboardWidgetModel.Row;
    public int Column => MainDashboardWidgetModel.Column;
    public int RowSpan => MainDashboardWidgetModel.RowSpan;
    public int ColumnSpan => MainDashboardWidgetModel.ColumnSpan;
    /// <summary>
    /// This hides the base Title. Bindings to a widget get the model's title, not the settable base
    /// value.
    /// </summary>
    public string Title => MainDashboardWidgetModel.Title;
    public string Type => MainDashboardWidgetModel.Type;

    protected MainDashboardWidgetViewModelBase(MainDashboardWidgetModel widgetModel)
    {
        MainDashboardWidgetModel = widgetModel;
    }
}
