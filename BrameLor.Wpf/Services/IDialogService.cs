namespace BrameLor.Wpf.Services;

/// <summary>
/// The sync methods return immediately with the result; the async ones wait for the dialog host to
/// close.
/// </summary>
public interface IDialogService
{
    void ShowError(string message, string title = "Ошибка");
    bool ShowConfirmation(string message, string title = "Подтверждение");

    /// <param name="dialogHostName">Имя <c>DialogHost.DialogHostName</c>, чтобы окно выбора показывалось в той же области оформления (например <c>"TaskDetailGlobalDialogHost"</c> поверх страницы с инлайн-<c>DialogHost</c>).</param>
    Task<bool> ShowConfirmationDialogAsync(string message, string title = "Подтверждение", string? dialogHostName = null);

    /// <param name="dialogHostName">См. <see cref="ShowConfirmationDialogAsync"/>.</param>
    Task ShowInfoAsync(string title, string message, string? dialogHostName = null);

    /// <param name="dialogHostName">См. <see cref="ShowConfirmationDialogAsync"/>.</param>
    Task ShowErrorAsync(string title, string message, string? dialogHostName = null);

    /// <param name="dialogHostName">См. <see cref="ShowConfirmationDialogAsync"/>.</param>
    Task<string?> ShowInputDialogAsync(string message, string title = "Ввод", string defaultValue = "", string? dialogHostName = null);
}
