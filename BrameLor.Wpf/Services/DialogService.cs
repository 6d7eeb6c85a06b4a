/*
 * Shows errors, confirmations, information and text input through standard modal Windows message
 * and input boxes. The async methods block on the dialog and then return an already completed
 * task. dialogHostName is accepted but not used.
 */
using Microsoft.VisualBasic;

namespace BrameLor.Wpf.Services;

/// <summary>
/// Реализация IDialogService
/// </summary>
public class DialogService : IDialogService
{
    public void ShowError(string message, string title = "Ошибка")
    {
        System.Windows.MessageBox.Show(message, title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
    }

    public bool ShowConfirmation(string message, string title = "Подтверждение")
    {
        var result = System.Windows.MessageBox.Show(message, title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        return result == System.Windows.MessageBoxResult.Yes;
    }

    public Task<bool> ShowConfirmationDialogAsync(string message, string title = "Подтверждение", string? dialogHostName = null)
    {
        // Используем обычный MessageBox для простоты
        var result = System.Windows.MessageBox.Show(message, title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        return Task.FromResult(result == System.Windows.MessageBoxResult.Yes);
    }

    /// <summary>
    /// Takes title before message, unlike ShowError, so callers must pass the arguments in this
    /// order.
    /// </summary>
    public Task ShowInfoAsync(string title, string message, string? dialogHostName = null)
    {
        System.Windows.MessageBox.Show(message, title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        return Task.CompletedTask;
    }

    public Task ShowErrorAsync(string title, string message, string? dialogHostName = null)
    {
        System.Windows.MessageBox.Show(message, title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        return Task.CompletedTask;
    }

    public Task<string?> ShowInputDialogAsync(string message, string title = "Ввод", string defaultValue = "", string? dialogHostName = null)
    {
        try
        {
            // InputBox returns an empty string both on Cancel and on empty input, so both become
            // null below.
            var result = Interaction.InputBox(message, title, defaultValue);
            return Task.FromResult(string.IsNullOrEmpty(result) ? null : result);
        }
        catch
        {
            // If the input box throws, the caller gets the default value as though it had been
            // entered.
            return Task.FromResult<string?>(defaultValue);
        }
    }
}
