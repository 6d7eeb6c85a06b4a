/*
 * Starts the virtual drive after sign-in only when the license includes the VFS module, optionally
 * refreshing the license status first, and turns each outcome into a VfsBootstrapResult plus a
 * snackbar message or WinFsp prompt for the user. Start failures are unwrapped and classified so
 * that a missing WinFsp, a busy mount point and a native load failure each get their own result
 * status.
 */
using BrameLor.Application.Licensing;
using BrameLor.Wpf.Helpers;
using BrameLor.Wpf.Services.Licensing;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Запуск файловой подсистемы и обновление лицензии после входа.
/// </summary>
internal static class LicenseSessionBootstrap
{
    public static async Task<VfsBootstrapResult> RefreshAndStartVfsIfLicensedAsync(
        ILicenseStatusStore store,
        ILicenseApiClient client,
        IVFSService vfs,
        ISnackbarMessageQueue snackbar,
        ILogger logger,
        CancellationToken cancellationToken = default)
    {
        // A failed refresh is only logged; the license check that follows then uses whatever
        // status the store already holds.
        try
        {
            await store.RefreshAsync(client, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Не удалось обновить статус лицензии");
        }

        return await StartVfsIfLicensedAsync(store, vfs, snackbar, logger);
    }

    public static async Task<VfsBootstrapResult> StartVfsIfLicensedAsync(
        ILicenseStatusStore store,
        IVFSService vfs,
        ISnackbarMessageQueue snackbar,
        ILogger logger)
    {
        // Without the module the drive is not started and the user is told so, returning
        // NoLicense.
        if (!store.HasModule(LicenseModule.Vfs))
        {
            logger.LogInformation("VFS не запускается: модуль vfs не в лицензии");
            snackbar.Enqueue("Модуль файлов проекта не входит в лицензию. Диск не монтируется.");
            return VfsBootstrapResult.NoLicense();
        }

        try
        {
            await vfs.StartVFSAsync();
            return VfsBootstrapResult.Started();
        }
        catch (Exception ex)
        {
            // The unwrapped exception decides the kind and supplies the message, while the log
            // keeps the full outer exception.
            var inner = VfsStartFailureClassifier.Unwrap(ex);
            var kind = VfsStartFailureClassifier.Classify(inner);
            logger.LogWarning(ex, "VFS не запущена: {Kind}", kind);

            switch (kind)
            {
                case VfsStartFailureKind.MissingWinFsp:
                    return QueueMissingWinFspUi(snackbar, logger);
                case VfsStartFailureKind.MountPointBusy:
                {
                    // GetBusyMountPoint is given both the exception and the configured
                    // vfs.MountPoint; its answer goes into both the snackbar and the result.
                    var busyMountPoint = VfsStartFailureClassifier.GetBusyMountPoint(inner, vfs.MountPoint);
                    WinFspPromptCoordinator.EnqueueBusyMountSnackbar(snackbar, busyMountPoint);
                    return new VfsBootstrapResult
                    {
                        Status = VfsBootstrapStatus.MountPointBusy,
                        MountPoint = busyMountPoint
                    };
                }
                case VfsStartFailureKind.NativeTypeInitialization:
                    snackbar.Enqueue("Не удалось загрузить драйвер диска. Перезапустите БайТерру.");
                    return new VfsBootstrapResult { Status = VfsBootstrapStatus.NeedRestart };
                default:
                    // Unclassified failures show the exception's own message, or a generic one
                    // when it is blank, and return it as ErrorMessage.
                    var message = string.IsNullOrWhiteSpace(inner.Message)
                        ? "Не удалось подключить диск проекта."
                        : inner.Message;
                    snackbar.Enqueue(message);
                    return new VfsBootstrapResult
                    {
                        Status = VfsBootstrapStatus.OtherError,
                        ErrorMessage = message
                    };
            }
        }
    }

    private static VfsBootstrapResult QueueMissingWinFspUi(ISnackbarMessageQueue snackbar, ILogger logger)
    {
        // Whether the dialog is deferred decides between a download snackbar now and a dialog
        // queued without awaiting; DialogDeferred records which path was taken.
        var deferDialog = WinFspPromptCoordinator.ShouldDeferDialogAtBootstrap();
        if (deferDialog)
            WinFspPromptCoordinator.EnqueueDownloadSnackbar(snackbar);
        else
            WinFspPromptCoordinator.QueueDialogFireAndForget(snackbar, logger);

        return new VfsBootstrapResult
        {
            Status = VfsBootstrapStatus.MissingWinFsp,
            DialogDeferred = deferDialog
        };
    }
}
