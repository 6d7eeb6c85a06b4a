/*
 * Decides how to tell the user that the WinFSP driver is missing: a modal dialog on the root
 * DialogHost, or a snackbar. A modal is used only when the main window is loaded, visible, not
 * minimized and has no open RootDialog session, and every other case falls back to the snackbar.
 * The check runs again on the UI thread right before showing, because the window state can change
 * after the request is queued. Choosing "later" in the dialog also leaves the download snackbar
 * behind. The constants hold the user-facing texts shared with other callers.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using BrameLor.Wpf.Services;
using Microsoft.Extensions.Logging;
using BrameLor.Wpf.Services.VFS;
using BrameLor.Wpf.Views.Dialogs;
using MaterialDesignThemes.Wpf;

namespace BrameLor.Wpf.Helpers;

/// <summary>
/// Общая координация показа диалога/snackbar для WinFSP.
/// Модальный диалог показывается только при видимом главном окне и свободном RootDialog,
/// иначе — snackbar.
/// </summary>
internal static class WinFspPromptCoordinator
{
    /// <summary>
    /// The same identifier is used for the session lookup and for DialogHost.Show, so both refer to
    /// the same host.
    /// </summary>
    internal const string RootDialogIdentifier = "RootDialog";
    internal const string DownloadActionLabel = "Скачать WinFSP";
    internal const string LaterActionLabel = "Позже";
    internal const string ConnectActionLabel = "Подключить диск";
    internal const string DialogTitle = "Нужен драйвер WinFSP";
    internal const string DialogBody =
        "Для диска проекта нужен драйвер WinFSP. Установка требует прав администратора. " +
        "После установки перезапустите GarmeVoу (иногда нужна перезагрузка Windows). " +
        "Страница релизов: https://github.com/winfsp/winfsp/releases/tag/v2.1";

    internal const string LaterSnackbarText =
        "Диск проекта недоступен без WinFSP. Скачайте драйвер, установите и нажмите «Подключить диск».";

    internal const string ConnectSnackbarText =
        "Драйвер установлен. Подключить диск?";

    internal const string NeedRestartText =
        "Не удалось загрузить драйвер диска. Перезапустите GarmeVoу.";

    internal const string MissingBalloonTitle = "Нужен драйвер WinFSP";

    internal const string MissingBalloonText =
        "Для диска проекта установите WinFSP. Откройте окно GarmeVoы, чтобы скачать драйвер.";

    internal const string TrayHintTitle = "GarmeVoа ещё работает";

    internal const string TrayHintText =
        "Окно скрыто. Иконка у часов в трее. Двойной щелчок откроет окно, выход — из меню иконки.";

    /// <summary>
    /// В bootstrap: минимизированный старт и/или нет видимого MainWindow.
    /// При отсутствии Application возвращаем true (отложить показ).
    /// </summary>
    internal static bool ShouldDeferDialogAtBootstrap()
    {
        // Without an Application there is no window to show anything in, so the dialog is
        // deferred.
        if (System.Windows.Application.Current == null)
        {
            return true;
        }

        if (StartupArguments.IsMinimized)
        {
            return true;
        }

        return !CanShowRootDialogNow();
    }

    /// <summary>
    /// Модальный root-диалог можно показать только когда главное окно загружено, видимо и не свёрнуто.
    /// </summary>
    internal static bool CanShowRootDialogNow()
    {
        // A missing, unloaded, hidden or minimized main window rules out a modal.
        var window = System.Windows.Application.Current?.MainWindow;
        if (window == null || !window.IsLoaded || !window.IsVisible)
        {
            return false;
        }

        if (window.WindowState == WindowState.Minimized)
        {
            return false;
        }

        try
        {
            // An open session means another dialog already occupies the host. A lookup that throws
            // is treated as "not available".
            return DialogHost.GetDialogSession(RootDialogIdentifier) == null;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// The arguments after the handler are: no action argument, promote true, duplicates allowed to
    /// be merged, and a 30-second display time.
    /// </summary>
    internal static void EnqueueDownloadSnackbar(ISnackbarMessageQueue snackbar)
    {
        snackbar.Enqueue(
            LaterSnackbarText,
            DownloadActionLabel,
            static _ => OpenMsiDownload(),
            null,
            true,
            false,
            TimeSpan.FromSeconds(30));
    }

    internal static void EnqueueBusyMountSnackbar(ISnackbarMessageQueue snackbar, string mountPoint)
    {
        // The mount point is formatted by WinFspPresenceDetector, which falls back to the given
        // word.
        var letterLabel = WinFspPresenceDetector.FormatDriveLetterForUi(mountPoint, "диск");
        snackbar.Enqueue(
            $"Диск {letterLabel} уже используется. Закройте другой том с этой буквой и подключите диск снова.");
    }

    /// <summary>
    /// The caller's callback runs only when the user presses the action button.
    /// </summary>
    internal static void EnqueueConnectDiskSnackbar(ISnackbarMessageQueue snackbar, Action onConnect)
    {
        snackbar.Enqueue(
            ConnectSnackbarText,
            ConnectActionLabel,
            _ => onConnect(),
            null,
            true,
            false,
            TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Opens the installer link through the shell. Any failure is swallowed, so the user gets no
    /// feedback if nothing opens.
    /// </summary>
    internal static void OpenMsiDownload()
    {
        try
        {
            SafeProcessLaunch.Start("https://github.com/winfsp/winfsp/releases/download/v2.1/winfsp-2.1.25156.msi");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Показывает <see cref="WinFspRequiredDialogView"/> в UI-потоке. Без await — вызывающий не ждёт закрытия.
    /// Если модальный диалог невозможен (окно скрыто, есть другая сессия RootDialog) — показываем snackbar.
    /// </summary>
    internal static void QueueDialogFireAndForget(ISnackbarMessageQueue snackbar, ILogger? logger = null)
    {
        // Without a dispatcher the snackbar is queued directly on the calling thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            EnqueueDownloadSnackbar(snackbar);
            return;
        }

        // The dispatcher operation is discarded. Exceptions inside the lambda are caught below, so
        // none of them escape unobserved.
        _ = dispatcher.InvokeAsync(async () =>
        {
            try
            {
                if (!CanShowRootDialogNow())
                {
                    EnqueueDownloadSnackbar(snackbar);
                    return;
                }

                var result = await DialogHost.Show(
                    new WinFspRequiredDialogView(),
                    RootDialogIdentifier);
                // Only a "later" result leaves a reminder snackbar. Any other result shows nothing
                // more.
                if (IsLaterResult(result))
                {
                    EnqueueDownloadSnackbar(snackbar);
                }
            }
            catch (Exception ex)
            {
                logger?.LogDebug(ex, "Не удалось показать диалог WinFSP (fallback — snackbar).");
                EnqueueDownloadSnackbar(snackbar);
            }
        });
    }

    /// <summary>
    /// The string "later" (any case), false, or null count as "later". For example, closing the
    /// dialog without a result gives null and counts, while true or any other string does not.
    /// </summary>
    private static bool IsLaterResult(object? result)
    {
        if (result is string s)
        {
            return string.Equals(s, "later", StringComparison.OrdinalIgnoreCase);
        }

        if (result is bool b)
        {
            return !b;
        }

        return result is null;
    }
}
