using System.Windows.Input;

namespace BrameLor.Wpf.ViewModels;

/// <summary>
/// Synchronous command over a delegate that takes the command parameter.
/// </summary>
public class RelayCommand : RelayCommand<object>
{
    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        : base(execute, canExecute)
    {
    }
}

/// <summary>
/// Synchronous command whose parameter is a T; a parameter of another type arrives as default.
/// </summary>
public class RelayCommand<T> : ICommand
{
    private readonly Action<T?> _execute;
    private readonly Func<T?, bool>? _canExecute;

    public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter is T value ? value : default) ?? true;

    public void Execute(object? parameter) => _execute(parameter is T value ? value : default);
}
