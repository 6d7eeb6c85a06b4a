/*
 * Drives a two-tab mail registration window. On the inbox tab it streams unprocessed IMAP
 * messages, attaches a classifier-suggested assignee to each, and lets the user register, skip or
 * mark each one as spam. On the registered tab it loads the registered-documents list over HTTP
 * and fetches a message body from IMAP when a row is selected. The constructor loads the
 * classifier, subscribes to status events, starts a polling timer and fires InitializeAsync, which
 * checks the server model if a sync service was given, fills AssigneeOptions and then refreshes
 * the inbox. Predictions are matched against AssigneeOptions, and both refresh paths share the
 * IsRefreshing flag, so only one refresh runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using BrameLor.Wpf.Services.Mail;
using BrameLor.Wpf.Services.ML;
using BrameLor.Wpf.Models;
using BrameLor.Wpf.Helpers;
using BrameLor.Wpf.Services;
using BrameLor.Application.Users.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.ViewModels.Mail;

/// <summary>
/// ViewModel для окна регистрации входящих писем.
/// Позволяет загружать, показывать и регистрировать необработанные письма.
/// </summary>
/// <param name="imapService">Сервис для работы с почтовым ящиком через IMAP.</param>
/// <param name="registrationService">Сервис классификации и регистрации писем.</param>
/// <param name="classifierService">ML-классификатор писем.</param>
/// <param name="lookupService">Сервис для загрузки списка сотрудников.</param>
/// <param name="configuration">Конфигурация приложения.</param>
/// <param name="logger">Сервис логирования.</param>
/// <param name="uiDispatcher">Вспомогательный сервис для работы с UI-потоком.</param>
/// <param name="httpClientFactory">Фабрика HttpClient для обращений к API.</param>
public class MailRegistrationViewModel : ViewModelBase
{
    private readonly IImapMailService _imapService;
    private readonly IMailRegistrationService _registrationService;
    private readonly IMailClassifierService _classifierService;
    /// <summary>
    /// Optional dependency: when it is null, the server model check in InitializeAsync and the sync
    /// status messages are skipped entirely.
    /// </summary>
    private readonly IMlSyncService? _syncService;
    private readonly ILookupService _lookupService;
    private readonly IConfiguration _configuration;
    private readonly ILogger<MailRegistrationViewModel> _logger;
    private readonly IUiDispatcher _uiDispatcher;
    private readonly IHttpClientFactory _httpClientFactory;

    private int _selectedTabIndex;

    /// <summary>
    /// Индекс выбранной вкладки (0 — Входящие, 1 — Зарегистрированные).
    /// </summary>
    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set
        {
            // The two visibility properties are computed from the tab index, so they are
            // re-announced here only when the index actually changes; without this the bound
            // buttons would keep their old visibility.
            if (SetProperty(ref _selectedTabIndex, value))
            {
                OnPropertyChanged(nameof(IsExportExcelVisible));
                OnPropertyChanged(nameof(IsOptimizeVisible));
            }
        }
    }

    /// <summary>Отображать кнопку Excel только на вкладке "Зарегистрированные"</summary>
    public bool IsExportExcelVisible => SelectedTabIndex == 1;

    /// <summary>Отображать кнопку Оптимизировать только на вкладке "Входящие"</summary>
    public bool IsOptimizeVisible => SelectedTabIndex == 0;

    /// <summary>
    /// Список писем для отображения.
    /// </summary>
    public ObservableCollection<MailItemViewModel> Mails { get; } = new();

    /// <summary>
    /// Опции назначения исполнителей.
    /// </summary>
    public ObservableCollection<AssigneeOption> AssigneeOptions { get; } = new();

    /// <summary>
    /// Зарегистрированные письма для отображения.
    /// </summary>
    public ObservableCollection<RegisteredMailItemViewModel> RegisteredMails { get; } = new();

    private MailItemViewModel? _selectedMail;

    /// <summary>
    /// Выбранное письмо.
    /// </summary>
    public MailItemViewModel? SelectedMail
    {
        get => _selectedMail;
        set => SetProperty(ref _selectedMail, value);
    }

    private RegisteredMailItemViewModel? _selectedRegisteredMail;

    /// <summary>
    /// Выбранное зарегистрированное письмо. При выборе асинхронно подгружает тело письма.
    /// </summary>
    public RegisteredMailItemViewModel? SelectedRegisteredMail
    {
        get => _selectedRegisteredMail;
        set
        {
            // The body load starts only for a non-null new selection and is not awaited;
            // LoadRegisteredMailBodyAsync catches its own errors, so nothing escapes into the
            // setter.
            if (SetProperty(ref _selectedRegisteredMail, value) && value != null)
                _ = LoadRegisteredMailBodyAsync(value);
        }
    }

    private string _statusMessage = string.Empty;

    /// <summary>
    /// Сообщение о статусе загрузки.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    private bool _isRefreshing;

    /// <summary>
    /// Признак выполнения обновления списка писем.
    /// </summary>
    public bool IsRefreshing
    {
        get => _isRefreshing;
        set => SetProperty(ref _isRefreshing, value);
    }

    /// <summary>
    /// Команда обновления списка писем.
    /// </summary>
    public ICommand RefreshCommand { get; }

    /// <summary>
    /// Команда подтверждения назначения исполнителя для выбранного письма.
    /// </summary>
    public ICommand ConfirmAssigneeCommand { get; }

    /// <summary>
    /// Команда обработки конкретного элемента списка.
    /// </summary>
    public ICommand ConfirmItemCommand { get; }

    /// <summary>
    /// Команда открытия вложения письма.
    /// </summary>
    public ICommand OpenAttachmentCommand { get; }

    /// <summary>
    /// Команда экспорта зарегистрированных писем в Excel.
    /// </summary>
    public ICommand ExportToExcelCommand { get; }

    /// <summary>Команда оптимизации входящих писем через ИИ.</summary>
    public ICommand OptimizeInboxCommand { get; }

    /// <summary>
    /// Read from configuration on every access, falling back to 5 when the key is missing; the
    /// constructor reads it only once, so a later configuration change does not alter the running
    /// timer's interval.
    /// </summary>
    private int PollingIntervalMinutes =>
        _configuration.GetValue<int>("MailRegistration:PollingIntervalMinutes", 5);

    /// <summary>
    /// Evaluated on each inbox refresh, defaulting to 7 days, and passed to the IMAP service as the
    /// age limit for unprocessed mail.
    /// </summary>
    private int MaxEmailAgeDays =>
        _configuration.GetValue<int>("MailRegistration:MaxEmailAgeDays", 7);

    /// <summary>
    /// Инициализация ViewModel. Загружает необработанные письма с IMAP-сервера.
    /// </summary>
    public MailRegistrationViewModel(
        IImapMailService imapService,
        IMailRegistrationService registrationService,
        IMailClassifierService classifierService,
        ILookupService lookupService,
        IConfiguration configuration,
        ILogger<MailRegistrationViewModel> logger,
        IUiDispatcher uiDispatcher,
        IHttpClientFactory httpClientFactory,
        IMlSyncService? syncService = null)
    {
        _imapService = imapService;
        _registrationService = registrationService;
        _classifierService = classifierService;
        _syncService = syncService;
        _lookupService = lookupService;
        _configuration = configuration;
        _logger = logger;
        _uiDispatcher = uiDispatcher;
        _httpClientFactory = httpClientFactory;

        // The Refresh command routes by tab, while ConfirmItem and OpenAttachment receive the
        // bound row item or attachment as their command parameter.
        RefreshCommand = new AsyncRelayCommand(HandleRefreshAsync);
        ConfirmAssigneeCommand = new AsyncRelayCommand(ConfirmAssigneeAsync);
        ConfirmItemCommand = new AsyncRelayCommand<MailItemViewModel>(ConfirmItemAsync);
        OpenAttachmentCommand = new AsyncRelayCommand<MailAttachment>(OpenAttachmentAsync);
        ExportToExcelCommand = new AsyncRelayCommand(ExportToExcelAsync);
        OptimizeInboxCommand = new AsyncRelayCommand(OptimizeInboxAsync);

        // Загружаем существующую ML-модель
        _classifierService.LoadModel();

        // Подписываемся на статусы ML-обучения
        _classifierService.TrainingStatusChanged += OnMlTrainingStatusChanged;

        // Подписываемся на статусы синхронизации модели
        if (_syncService != null)
        {
            // Sync status text goes to the same StatusMessage as refresh progress, so whichever
            // message arrives last is the one shown.
            _syncService.SyncStatusChanged += OnMlSyncStatusChanged;
        }

        // Инициализируем таймер для автоматической проверки почты
        _pollingTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(PollingIntervalMinutes)
        };
        // The tick handler always refreshes the inbox, regardless of the selected tab. When a
        // refresh is already running, the IsRefreshing guard makes the tick a no-op.
        // RefreshMailsAsync catches its own exceptions, so the async lambda does not throw into
        // the dispatcher.
        _pollingTimer.Tick += async (_, _) => await RefreshMailsAsync();
        // The timer is started before initialization completes, but its first tick comes only
        // after a full interval (5 minutes by default).
        _pollingTimer.Start();

        // Запустить инициализацию асинхронно
        _ = InitializeAsync();
    }

    /// <summary>
    /// Declared after the constructor but assigned inside it, so it is set before any handler can
    /// use it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _pollingTimer;

    /// <summary>
    /// The classifier may raise this event off the UI thread, so the StatusMessage update is
    /// marshalled through the dispatcher.
    /// </summary>
    private void OnMlTrainingStatusChanged(object? sender, MlTrainingStatusEventArgs e)
    {
        _uiDispatcher.Invoke(() =>
        {
            StatusMessage = e.Message;
        });
    }

    /// <summary>
    /// Same marshalling as the training handler; the sync service's message simply replaces the
    /// current status text.
    /// </summary>
    private void OnMlSyncStatusChanged(object? sender, MlSyncStatusEventArgs e)
    {
        _uiDispatcher.Invoke(() =>
        {
            StatusMessage = e.Message;
        });
    }

    private async Task InitializeAsync()
    {
        _logger.LogDebug("MailRegistrationVM: Начинаем инициализацию");

        // Проверка актуальности ML-модели на сервере
        if (_syncService != null)
        {
            // A failed server check is only logged, and initialization continues with whatever
            // model LoadModel already loaded locally.
            try
            {
                StatusMessage = "Проверка ИИ-модели на сервере...";
                // A true result is logged as a model update; a false result just moves on without
                // a message.
                if (await _syncService.CheckAndDownloadLatestModelAsync())
                {
                    _logger.LogInformation("MailRegistrationVM: ML-модель обновлена с сервера");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "MailRegistrationVM: Не удалось проверить серверную модель");
            }
        }

        // Options are awaited before the first inbox load because each mail's prediction is
        // matched against AssigneeOptions; with an empty list, no suggestion can be attached.
        await LoadAssigneeOptionsAsync();
        _logger.LogDebug("MailRegistrationVM: Сотрудники загружены, переходим к загрузке писем");
        await RefreshMailsAsync();
        _logger.LogDebug("MailRegistrationVM: Инициализация завершена");
    }

    private async Task LoadAssigneeOptionsAsync()
    {
        try
        {
            // Only active users are requested, so inactive employees never appear as choices.
            var users = await _lookupService.GetUsersAsync(activeOnly: true);

            // The collection is rebuilt on the UI thread because it is bound to the view. Clearing
            // it first keeps a repeated load from duplicating entries.
            _uiDispatcher.Invoke(() =>
            {
                AssigneeOptions.Clear();

                // The three fixed choices always come first, in this order; employees follow,
                // sorted by FullName.
                AssigneeOptions.Add(new AssigneeOption
                {
                    Type = AssigneeOptionType.NoAssignee,
                    DisplayName = "Без исполнителя"
                });

                AssigneeOptions.Add(new AssigneeOption
                {
                    Type = AssigneeOptionType.DoNotRegister,
                    DisplayName = "Не регистрировать"
                });

                AssigneeOptions.Add(new AssigneeOption
                {
                    Type = AssigneeOptionType.Spam,
                    DisplayName = "Спам"
                });

                // A null user list leaves only the three fixed options.
                if (users != null)
                {
                    foreach (var user in users.OrderBy(u => u.FullName))
                    {
                        AssigneeOptions.Add(new AssigneeOption
                        {
                            UserId = user.Id,
                            DisplayName = user.FullName,
                            Email = user.Email,
                            Type = AssigneeOptionType.Employee
                        });
                    }
                }
            });
        }
        catch (Exception ex)
        {
            // On failure the collection is left as it was, which is empty on the first load, so
            // mails get no suggestions and no employee can be picked.
            _logger.LogError(ex, "Ошибка при загрузке списка сотрудников");
            StatusMessage = "Ошибка загрузки сотрудников";
        }
    }

    private async Task HandleRefreshAsync()
    {
        // Index 0 refreshes the inbox; any other index refreshes the registered list.
        if (SelectedTabIndex == 0)
            await RefreshMailsAsync();
        else
            await RefreshRegisteredMailsAsync();
    }

    private async Task RefreshRegisteredMailsAsync()
    {
        // This uses the same flag as RefreshMailsAsync, so a call made while either refresh is
        // running returns silently with no status change.
        if (IsRefreshing) return;

        IsRefreshing = true;
        StatusMessage = "Загрузка зарегистрированных писем...";

        try
        {
            // The URI below is relative, so it is resolved against the BaseAddress configured for
            // the named "ApiClient" client.
            var client = _httpClientFactory.CreateClient("ApiClient");
            // Only the first page of up to 500 records is requested; TotalCount tells how many
            // exist in all.
            var response = await client.GetFromJsonAsync<RegisteredDocumentsApiResponse>(
                "api/incoming-documents?limit=500&offset=0");

            _uiDispatcher.Invoke(() =>
            {
                // The list is replaced, not merged, so entries removed on the server disappear
                // here after a refresh.
                RegisteredMails.Clear();
                if (response?.Data != null)
                {
                    foreach (var dto in response.Data)
                    {
                        RegisteredMails.Add(new RegisteredMailItemViewModel(
                            dto.RegistrationNumber,
                            dto.RegisteredAt,
                            dto.SenderEmail,
                            dto.Subject,
                            dto.AssigneeName,
                            dto.MessageId,
                            dto.ReceivedAt));
                    }
                }
            });

            // The total is appended only when the server reports more records than are shown. For
            // example, 500 loaded with TotalCount 730 gives "Зарегистрированных писем: 500 (всего:
            // 730)". A null response compares as false, so no suffix is added.
            StatusMessage = $"Зарегистрированных писем: {RegisteredMails.Count}" +
                            (response?.TotalCount > RegisteredMails.Count ? $" (всего: {response.TotalCount})" : string.Empty);
            _logger.LogInformation("MailRegistrationVM: Зарегистрированных писем загружено: {Count}", RegisteredMails.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при загрузке зарегистрированных писем");
            StatusMessage = $"Ошибка: {ex.Message}";
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    /// <summary>
    /// Подгружает полное тело письма (HTML/текст) при выборе записи из реестра.
    /// </summary>
    private async Task LoadRegisteredMailBodyAsync(RegisteredMailItemViewModel item)
    {
        // The body is cached on the item: once FullMail is set, reselecting the row does not
        // refetch it. A failed load leaves it null, so the next selection retries.
        if (item.FullMail != null) return;
        item.IsLoadingBody = true;
        try
        {
            var mail = await _imapService.GetMessageByIdAsync(item.MessageId);
            // FullMail is set on the UI thread because the view binds to it.
            _uiDispatcher.Invoke(() => item.FullMail = mail);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось загрузить тело письма MessageId={MessageId}", item.MessageId);
        }
        finally
        {
            // The loading flag is cleared in finally, so the spinner stops on both success and
            // failure.
            item.IsLoadingBody = false;
        }
    }

    private async Task RefreshMailsAsync()
    {
        if (IsRefreshing)
            return;

        IsRefreshing = true;
        StatusMessage = "Загрузка писем...";

        try
        {
            // The list is emptied before fetching so it refills item by item. After an error or
            // timeout, the partial list stays visible.
            _uiDispatcher.Invoke(() =>
            {
                Mails.Clear();
            });

            _logger.LogDebug(
                "MailRegistrationVM: Запрашиваем необработанные письма (MaxAgeDays={Days})",
                MaxEmailAgeDays);

            // Progress<T> сообщает каждое письмо сразу после скачивания — применяем фильтр и ML
            var progress = new Progress<MailMessage>(msg =>
            {
                // Progress<T> posts each callback through the synchronization context captured
                // when it was created, so when this method starts on the UI thread the callback
                // can touch Mails and AssigneeOptions directly.
                var item = new MailItemViewModel(msg);

                // Classification is skipped until a model is ready; the mail is still added, just
                // without a suggestion.
                if (_classifierService.IsModelReady)
                {
                    var prediction = _classifierService.Predict(
                        msg.Subject ?? string.Empty,
                        msg.SenderDomain,
                        msg.BodyPreview);

                    if (prediction.HasValue)
                    {
                        // The first option whose MlLabel equals the predicted label wins. A label
                        // with no matching option leaves the mail without a suggestion.
                        var matchedOption = AssigneeOptions
                            .FirstOrDefault(a => a.MlLabel == prediction.Value.Label);

                        if (matchedOption != null)
                        {
                            item.SuggestedAssignee = matchedOption;
                            item.SuggestionConfidence = prediction.Value.Score;
                            // The suggestion is also preselected as the assignee, so confirming
                            // the row accepts it without another choice; the score is kept as the
                            // displayed confidence.
                            item.SelectedAssignee = matchedOption;
                        }
                    }
                }

                Mails.Add(item);

                // While no model is ready, the status shows the sample count against the fixed 50
                // in the text. For example, 12 samples gives "Загружено: 3 | ML: 12/50 для
                // обучения" after three mails.
                var mlStatus = _classifierService.IsModelReady
                    ? string.Empty
                    : $" | ML: {_classifierService.TotalTrainingSamples}/50 для обучения";
                StatusMessage = $"Загружено: {Mails.Count}{mlStatus}";
            });

            // The service reports each message through progress as it downloads. The age limit is
            // read from configuration at this moment.
            await _imapService.GetUnprocessedMailsAsync(MaxEmailAgeDays, progress);

            var finalMlStatus = _classifierService.IsModelReady
                ? string.Empty
                : $" | ML: {_classifierService.TotalTrainingSamples}/50 для обучения";
            StatusMessage = $"Писем: {Mails.Count}{finalMlStatus}";

            _logger.LogInformation("MailRegistrationVM: Список писем обновлён, отображено: {Count}", Mails.Count);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a timeout. The mails received so far stay listed, and
            // their count is shown.
            _logger.LogWarning("MailRegistrationVM: Загрузка писем прервана по таймауту");
            StatusMessage = $"Таймаут загрузки (показано {Mails.Count}) — повторите попытку";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при загрузке писем");
            StatusMessage = $"Ошибка: {ex.Message}";
        }
        finally
        {
            // The flag is released in finally, so a failed load never blocks later refreshes or
            // timer ticks.
            IsRefreshing = false;
        }
    }

    private async Task ConfirmAssigneeAsync()
    {
        // Without a selected mail or a chosen assignee the command does nothing.
        if (SelectedMail?.SelectedAssignee == null)
            return;

        var mail = SelectedMail;
        await ProcessMailItemAsync(mail);
    }

    private async Task ConfirmItemAsync(MailItemViewModel? mailItem)
    {
        // A null row parameter or a row without an assignee is ignored.
        if (mailItem?.SelectedAssignee == null)
            return;

        await ProcessMailItemAsync(mailItem);
    }

    private async Task OpenAttachmentAsync(MailAttachment? attachment)
    {
        if (attachment == null)
            return;

        // The UID comes from the active tab's selection. On the registered tab, FullMail is null
        // until its body has loaded, and then the method returns without downloading.
        var uid = SelectedTabIndex == 1
            ? SelectedRegisteredMail?.FullMail?.ImapUid
            : SelectedMail?.Mail.ImapUid;
        if (uid == null)
            return;

        try
        {
            StatusMessage = $"Скачивание вложения: {attachment.FileName}...";

            // The attachment is fetched by message UID and its index within the message.
            var bytes = await _imapService.DownloadAttachmentAsync(uid.Value, attachment.Index);

            var tempDir = Path.Combine(Path.GetTempPath(), "BrameLor", "MailAttachments");
            Directory.CreateDirectory(tempDir);

            // GetFileName drops any directory part of the attachment's name, for example
            // "..\\x\\report.pdf" becomes "report.pdf".
            var fileName = Path.GetFileName(attachment.FileName ?? string.Empty);
            var baseDir = Path.GetFullPath(tempDir);
            var filePath = Path.GetFullPath(Path.Combine(baseDir, fileName));
            // An empty name, or a full path that does not sit strictly inside baseDir, is
            // rejected. Appending the separator makes a sibling folder such as "MailAttachmentsX"
            // fail the prefix test. The comparison ignores case.
            if (string.IsNullOrEmpty(fileName) ||
                !filePath.StartsWith(Path.TrimEndingDirectorySeparator(baseDir) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Недопустимое имя вложения: {attachment.FileName}");
            }

            // An earlier attachment with the same name in this folder is overwritten.
            await File.WriteAllBytesAsync(filePath, bytes);

            SafeProcessLaunch.Start(filePath);
            StatusMessage = $"Вложение открыто: {attachment.FileName}";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при открытии вложения {FileName}", attachment.FileName);
            StatusMessage = $"Ошибка открытия вложения: {ex.Message}";
        }
    }

    private async Task ExportToExcelAsync()
    {
        // Export works only from the loaded registered list, so that tab must be refreshed first.
        if (RegisteredMails.Count == 0)
        {
            StatusMessage = "Нет данных для экспорта. Обновите список зарегистрированных писем.";
            return;
        }

        try
        {
            // The suggested file name carries today's local date in yyyy-MM-dd form.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel файлы (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                FileName = $"Зарегистрированные_письма_{DateTime.Now:yyyy-MM-dd}"
            };

            // Cancelling the dialog returns without touching StatusMessage.
            if (dialog.ShowDialog() != true)
                return;

            StatusMessage = "Экспорт в Excel...";

            // The workbook is built and saved on a thread-pool thread so the UI stays responsive
            // while writing the file.
            await Task.Run(() =>
            {
                using var package = new OfficeOpenXml.ExcelPackage();
                var ws = package.Workbook.Worksheets.Add("Зарегистрированные письма");

                // Заголовки
                ws.Cells[1, 1].Value = "Дата-время";
                ws.Cells[1, 2].Value = "От";
                ws.Cells[1, 3].Value = "Тема";
                ws.Cells[1, 4].Value = "Исполнитель";
                ws.Cells[1, 5].Value = "Исх.номер";
                ws.Cells[1, 6].Value = "Вложения";

                // Styling applies to the six header cells of row 1 only.
                using (var headerRange = ws.Cells[1, 1, 1, 6])
                {
                    headerRange.Style.Font.Bold = true;
                    headerRange.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                    headerRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(66, 133, 244));
                    headerRange.Style.Font.Color.SetColor(System.Drawing.Color.White);
                }

                // Data starts at row 2, directly under the header, with one row per registered
                // mail in list order.
                var row = 2;
                foreach (var mail in RegisteredMails)
                {
                    // ToLocalTime treats Utc and Unspecified values as UTC, so a value of 10:00
                    // becomes 13:00 in a UTC+3 zone before it is formatted.
                    ws.Cells[row, 1].Value = mail.RegisteredAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
                    ws.Cells[row, 2].Value = mail.SenderEmail;
                    ws.Cells[row, 3].Value = mail.Subject;
                    // A missing assignee is written as an empty cell rather than left null.
                    ws.Cells[row, 4].Value = mail.AssigneeName ?? "";
                    ws.Cells[row, 5].Value = mail.RegistrationNumber;
                    ws.Cells[row, 6].Value = mail.AttachmentNames;
                    row++;
                }

                // Columns are auto-fitted after all rows are filled, so widths account for the
                // data as well as the headers.
                ws.Cells.AutoFitColumns();

                package.SaveAs(new FileInfo(dialog.FileName));
            });

            StatusMessage = $"Экспортировано {RegisteredMails.Count} записей в Excel";
            _logger.LogInformation("Excel экспорт завершён: {Count} записей", RegisteredMails.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при экспорте в Excel");
            StatusMessage = $"Ошибка экспорта: {ex.Message}";
        }
    }
    private async Task OptimizeInboxAsync()
    {
        try
        {
            // The dialog's view model shares the IMAP service but gets a logger that discards its
            // output.
            var optimizeVm = new OptimizeInboxViewModel(
                _imapService,
                Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance
                    .CreateLogger<OptimizeInboxViewModel>());

            // Show completes only when the dialog hosted in "RootDialog" closes.
            await MaterialDesignThemes.Wpf.DialogHost.Show(
                new BrameLor.Wpf.Views.Mail.OptimizeInboxDialog { DataContext = optimizeVm },
                "RootDialog");

            // The inbox is reloaded only if the optimization reports completion and the inbox tab
            // is still selected.
            if (optimizeVm.IsCompleted && SelectedTabIndex == 0)
                await RefreshMailsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при запуске оптимизации");
            StatusMessage = $"Ошибка: {ex.Message}";
        }
    }

    private async Task ProcessMailItemAsync(MailItemViewModel mail)
    {
        // Both confirm commands reach this method, and it repeats their null check itself.
        if (mail.SelectedAssignee == null)
            return;

        var option = mail.SelectedAssignee;
        // The row is flagged busy for the whole operation, including classifier training, and is
        // cleared in finally.
        mail.IsProcessing = true;

        try
        {
            switch (option.Type)
            {
                case AssigneeOptionType.Employee:
                // NoAssignee takes the same registration path as Employee.
                // LoadAssigneeOptionsAsync never sets UserId or Email for it, so their default
                // values are passed.
                case AssigneeOptionType.NoAssignee:
                    var regNumber = await _registrationService.RegisterMailAsync(
                        mail.Mail, option.UserId, option.Email);
                    // The result text shows the registration number returned by the service.
                    mail.ResultMessage = $"Зарегистрировано: {regNumber}";
                    break;

                case AssigneeOptionType.DoNotRegister:
                    await _registrationService.IgnoreMailAsync(mail.Mail);
                    mail.ResultMessage = "Пропущено";
                    break;

                case AssigneeOptionType.Spam:
                    await _registrationService.MarkAsSpamAsync(mail.Mail);
                    mail.ResultMessage = "Спам";
                    break;
            }

            // Обучение классификатора
            if (!string.IsNullOrEmpty(option.MlLabel))
            {
                await _classifierService.AddTrainingSampleAsync(
                    mail.Mail.Subject ?? string.Empty,
                    mail.Mail.From,
                    mail.Mail.SenderDomain,
                    mail.Mail.BodyPreview,
                    option.MlLabel,
                    option.DisplayName);
            }

            // The row is marked processed only after both the action and any training succeed. An
            // exception leaves it unprocessed, with the error text on the row.
            mail.IsProcessed = true;

            _logger.LogInformation(
                "Письмо обработано: MessageId={MessageId}, Action={Action}, Result={Result}",
                mail.Mail.MessageId, option.Type, mail.ResultMessage);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при обработке письма {MessageId}", mail.Mail.MessageId);
            mail.ResultMessage = $"Ошибка: {ex.Message}";
        }
        finally
        {
            mail.IsProcessing = false;
        }
    }


    /// <summary>
    /// Ответ API входящих документов.
    /// </summary>
    private record RegisteredDocumentsApiResponse
    {
        /// <summary>
        /// Список входящих документов.
        /// </summary>
        public List<RegisteredDocumentApiItem> Data { get; init; }
        /// <summary>
        /// Общее количество записей.
        /// </summary>
        public int TotalCount { get; init; }
    }

    /// <summary>
    /// This is the item shape deserialized by GetFromJsonAsync, whose web defaults match JSON
    /// property names case-insensitively. Non-null string properties default to empty, so a missing
    /// field yields "" rather than null.
    /// </summary>
    private record RegisteredDocumentApiItem
    {
        /// <summary>
        /// Идентификатор документа.
        /// </summary>
        public long Id { get; init; }
        /// <summary>
        /// Регистрационный номер.
        /// </summary>
        public string RegistrationNumber { get; init; } = string.Empty;
        /// <summary>
        /// Дата регистрации.
        /// </summary>
        public DateTime RegisteredAt { get; init; }
        /// <summary>
        /// Email отправителя.
        /// </summary>
        public string SenderEmail { get; init; } = string.Empty;
        /// <summary>
        /// Тема письма.
        /// </summary>
        public string? Subject { get; init; }
        /// <summary>
        /// Имя исполнителя.
        /// </summary>
        public string? AssigneeName { get; init; }
        /// <summary>
        /// Message-ID письма.
        /// </summary>
        public string MessageId { get; init; } = string.Empty;
        /// <summary>
        /// Дата получения письма.
        /// </summary>
        public DateTime ReceivedAt { get; init; }
    }
}
