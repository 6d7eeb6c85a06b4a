/*
 * Backs the bug report dialog. The title and description entered in the form decide whether
 * SubmitCommand may run, and SubmitAsync passes them with the log-file flag to IBugReportService.
 * On success the user is thanked in the snackbar and the RootDialog session is closed with true.
 * On failure the error is logged at debug level, an error status and snackbar message are shown,
 * and the dialog stays open for another try. IsSending is raised for the whole send and cleared in
 * finally.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using BrameLor.Wpf.Services.BugReports;
using BrameLor.Wpf.Services.Logging;
using BrameLor.Wpf.ViewModels;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.ViewModels.Dialogs;

/// <summary>
/// ViewModel диалога отправки баг-репорта.
/// </summary>
public sealed class BugReportDialogViewModel : ViewModelBase
{
    private readonly IBugReportService _bugReportService;
    private readonly ILogFileProvider _logFileProvider;
    private readonly ISnackbarMessageQueue _snackbar;
    private readonly ILogger<BugReportDialogViewModel> _logger;

    private string _titleText = "";
    private string _descriptionText = "";
    private bool _isSending;
    private string _statusText = "—";
    private bool _includeLogFile;

    public bool IncludeLogFile
    {
        get => _includeLogFile;
        set => SetProperty(ref _includeLogFile, value);
    }

    public BugReportDialogViewModel(
        IBugReportService bugReportService,
        ILogFileProvider logFileProvider,
        ISnackbarMessageQueue snackbarMessageQueue,
        ILogger<BugReportDialogViewModel> logger)
    {
        _bugReportService = bugReportService;
        _logFileProvider = logFileProvider;
        _snackbar = snackbarMessageQueue;
        _logger = logger;

        SubmitCommand = new AsyncRelayCommand(SubmitAsync, CanSubmit);
        CancelCommand = new RelayCommand(_ => Close(false));
    }

    public string TitleText
    {
        get => _titleText;
        set
        {
            // Asking WPF to re-query CanExecute after each real change lets the Submit button turn
            // on or off as the two text fields fill or empty.
            if (SetProperty(ref _titleText, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public string DescriptionText
    {
        get => _descriptionText;
        set
        {
            if (SetProperty(ref _descriptionText, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsSending
    {
        get => _isSending;
        private set => SetProperty(ref _isSending, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public ICommand SubmitCommand { get; }
    public ICommand CancelCommand { get; }

    /// <summary>
    /// A whitespace-only title or description counts as empty, so "   " keeps submission off;
    /// IsSending also blocks it while a send is in flight.
    /// </summary>
    private bool CanSubmit() =>
        !IsSending && !string.IsNullOrWhiteSpace(TitleText) && !string.IsNullOrWhiteSpace(DescriptionText);

    private async Task SubmitAsync()
    {
        // This guard inside the method means a call made while a send is still running returns
        // without reporting a second time.
        if (IsSending) return;

        IsSending = true;
        StatusText = "Отправка...";

        try
        {
            // With CancellationToken.None, a started send runs to completion or failure and
            // nothing in this dialog can stop it.
            await _bugReportService.ReportAsync(TitleText, DescriptionText, IncludeLogFile, CancellationToken.None);
            _snackbar.Enqueue("Спасибо! Сообщение об ошибке отправлено.");
            Close(true);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Не удалось отправить баг-репорт.");
            StatusText = "Ошибка отправки.";
            _snackbar.Enqueue("Не удалось отправить сообщение об ошибке.");
        }
        finally
        {
            IsSending = false;
        }
    }

    private static void Close(bool result)
    {
        try
        {
            // The session is null when nothing is open under RootDialog, and any exception from
            // closing is discarded, so Close never throws into a command.
            DialogHost.GetDialogSession("RootDialog")?.Close(result);
        }
        catch
        {
            // ignore
        }
    }
}
