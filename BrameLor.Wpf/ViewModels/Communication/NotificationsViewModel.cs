/*
 * Backs the notification panel with an observable list of notifications and an unread counter fed
 * from two sources. Opening the panel replaces the list with up to 50 unread items from the
 * server. SignalR events insert new entries at the top and may raise a tray balloon. Dismissing an
 * item removes it locally, lowers the counter, and marks it read on the server only if it has a
 * server record. Navigation dismisses first, then routes by Type or EntityType. The last balloon's
 * notification is kept as a copy so a balloon click can navigate later, and Dispose detaches the
 * SignalR handlers.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Services.Communication;
using BrameLor.Wpf.Services.SignalR;
using BrameLor.Wpf.ViewModels.Projects;
using Microsoft.Extensions.Logging;
using WpfApp = System.Windows.Application;

namespace BrameLor.Wpf.ViewModels.Communication;

public class NotificationsViewModel : ViewModelBase, IDisposable
{
    private readonly INotificationService _notificationService;
    private readonly SignalRService _signalRService;
    private readonly ILogger<NotificationsViewModel> _logger;
    private readonly INavigationService _navigationService;
    private readonly IProjectSnapshotCache _projectSnapshotCache;
    private readonly ITrayIconService _trayIconService;
    private readonly IChatService _chatService;
    /// <summary>
    /// Copy of the notification behind the last balloon that carried one; a balloon click takes it
    /// and clears it.
    /// </summary>
    private NotificationDto? _lastBalloonNotification;

    // Состояние панели
    private bool _isOpen;
    /// <summary>
    /// Adjusted locally by the SignalR handlers and dismissals, and overwritten with the server
    /// count in UpdateUnreadCountAsync.
    /// </summary>
    private int _unreadCount;
    private bool _isLoading;
    private string _errorMessage = string.Empty;

    /// <summary>
    /// Видимо ли панель уведомлений
    /// </summary>
    public bool IsOpen
    {
        get => _isOpen;
        set
        {
            // Only a false-to-true change reloads, because SetProperty returns false for an
            // unchanged value; closing the panel or setting true twice does nothing.
            if (SetProperty(ref _isOpen, value) && value)
            {
                // При открытии обновляем список
                _ = LoadNotificationsAsync();
            }
        }
    }

    /// <summary>
    /// Количество непрочитанных уведомлений
    /// </summary>
    public int UnreadCount
    {
        get => _unreadCount;
        private set
        {
            // HasUnread is computed, so it needs its own change notification whenever the count
            // changes.
            if (SetProperty(ref _unreadCount, value))
            {
                OnPropertyChanged(nameof(HasUnread));
            }
        }
    }

    /// <summary>
    /// Есть ли непрочитанные уведомления
    /// </summary>
    public bool HasUnread => UnreadCount > 0;

    /// <summary>
    /// Списки уведомлений
    /// </summary>
    public ObservableCollection<NotificationDto> Notifications { get; } = new();

    /// <summary>
    /// Флаг загрузки
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    /// <summary>
    /// Сообщение об ошибке
    /// </summary>
    public string ErrorMessage
    {
        get => _errorMessage;
        set
        {
            if (SetProperty(ref _errorMessage, value))
            {
                // HasError is computed from ErrorMessage and is raised here for the same reason.
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    /// <summary>
    /// Есть ли ошибка
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>
    /// Есть ли уведомления
    /// </summary>
    public bool HasNotifications => Notifications.Any();

    /// <summary>
    /// Команда для загрузки уведомлений
    /// </summary>
    public ICommand LoadNotificationsCommand { get; }

    /// <summary>
    /// Команда для отметки уведомления как прочитанного
    /// </summary>
    public ICommand MarkAsReadCommand { get; }

    /// <summary>
    /// Команда для отметки всех уведомлений как прочитанных
    /// </summary>
    public ICommand MarkAllAsReadCommand { get; }

    /// <summary>
    /// Команда для перехода по связанной сущности
    /// </summary>
    public ICommand NavigateToEntityCommand { get; }

    /// <summary>
    /// Команда для переключения видимости панели
    /// </summary>
    public ICommand TogglePanelCommand { get; }

    public NotificationsViewModel(
        INotificationService notificationService,
        SignalRService signalRService,
        ILogger<NotificationsViewModel> logger,
        INavigationService navigationService,
        IProjectSnapshotCache projectSnapshotCache,
        ITrayIconService trayIconService,
        IChatService chatService)
    {
        _notificationService = notificationService;
        _signalRService = signalRService;
        _logger = logger;
        _navigationService = navigationService;
        _projectSnapshotCache = projectSnapshotCache;
        _trayIconService = trayIconService;
        _chatService = chatService;

        // Инициализация команд
        LoadNotificationsCommand = new RelayCommand(async _ => await LoadNotificationsAsync());
        // Each wrapped method catches its own exceptions and reports them through ErrorMessage or
        // the log.
        MarkAsReadCommand = new RelayCommand(async parameter => await MarkAsReadAsync(parameter));
        MarkAllAsReadCommand = new RelayCommand(async _ => await MarkAllAsReadAsync());
        // The typed command passes the clicked NotificationDto straight in; a null parameter
        // returns early in NavigateToEntityAsync.
        NavigateToEntityCommand = new AsyncRelayCommand<NotificationDto>(NavigateToEntityAsync);
        TogglePanelCommand = new RelayCommand(_ => IsOpen = !IsOpen);

        // Подписываемся на события от SignalR
        _signalRService.OnNotificationReceived += HandleNewNotification;
        // These handlers are detached only in Dispose; until then the SignalR service holds a
        // reference to this instance through the delegates.
        _signalRService.OnUserMentioned += HandleUserMentioned;
        _signalRService.OnDeadlineApproaching += HandleDeadlineApproaching;

        _logger.LogDebug("NotificationsViewModel создан");
    }

    /// <summary>
    /// Инициализирует ViewModel после успешной авторизации
    /// </summary>
    public async Task InitializeAsync()
    {
        // Only the counter is fetched here; the list is loaded when the panel is first opened.
        try
        {
            _logger.LogDebug("📡 Инициализация NotificationsViewModel после авторизации");

            // Обновляем количество непрочитанных уведомлений
            await UpdateUnreadCountAsync();

            _logger.LogInformation("✅ NotificationsViewModel инициализирован");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при инициализации NotificationsViewModel");
        }
    }

    public void ResetSessionOnLogout()
    {
        // Clears local state without marking anything read on the server. Setting IsOpen to false
        // never triggers a reload.
        Notifications.Clear();
        UnreadCount = 0;
        IsOpen = false;
        ErrorMessage = string.Empty;
        IsLoading = false;
        OnPropertyChanged(nameof(HasNotifications));
        _logger.LogDebug("NotificationsViewModel: сессия сброшена при logout");
    }

    /// <summary>
    /// Загружает список уведомлений
    /// </summary>
    private async Task LoadNotificationsAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = string.Empty;

            _logger.LogDebug("📡 Загрузка уведомлений");

            // Загружаем последние 50 уведомлений
            var notifications = await _notificationService.GetNotificationsAsync(isRead: false, limit: 50, offset: 0);

            // The list is replaced, not merged, so entries pushed by SignalR since the last load
            // are dropped unless the server returns them among the unread items.
            Notifications.Clear();
            // Newest first, the same order the SignalR handlers produce by inserting at index 0.
            foreach (var notification in notifications.OrderByDescending(n => n.CreatedAt))
            {
                Notifications.Add(notification);
            }

            OnPropertyChanged(nameof(HasNotifications));
            _logger.LogInformation("✅ Загружено {Count} уведомлений", notifications.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при загрузке уведомлений");
            // If the fetch throws, Clear never runs, so the previous list stays visible alongside
            // this message.
            ErrorMessage = "Не удалось загрузить уведомления.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Обновляет количество непрочитанных уведомлений
    /// </summary>
    private async Task UpdateUnreadCountAsync()
    {
        try
        {
            _logger.LogDebug("📡 Обновление количества непрочитанных уведомлений");

            var count = await _notificationService.GetUnreadCountAsync();
            // The server value replaces any locally adjusted count; on failure the counter keeps
            // its old value and the error is only logged.
            UnreadCount = count;

            _logger.LogDebug("✅ Непрочитанных уведомлений: {Count}", count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при обновлении количества непрочитанных уведомлений");
        }
    }

    /// <summary>
    /// Отмечает уведомление как прочитанное и скрывает его из панели
    /// </summary>
    private async Task MarkAsReadAsync(object? parameter)
    {
        // Any parameter that is not a NotificationDto, null included, is ignored.
        if (parameter is not NotificationDto notification)
            return;

        await DismissNotificationAsync(notification);
    }

    /// <summary>
    /// Открывает связанный элемент при клике по balloon-уведомлению
    /// </summary>
    public async Task HandleBalloonTipClickAsync()
    {
        // The stored notification is taken and cleared before awaiting, so a second click finds
        // null and returns.
        var notification = _lastBalloonNotification;
        _lastBalloonNotification = null;
        if (notification == null)
            return;

        await NavigateFromNotificationAsync(notification, closePanel: true);
    }

    /// <summary>
    /// Скрывает уведомление: убирает из списка и отмечает прочитанным на сервере
    /// </summary>
    private async Task DismissNotificationAsync(NotificationDto notification)
    {
        try
        {
            // Local removal happens first and stands even if the server call fails; the failure
            // then shows up through ErrorMessage.
            RemoveNotificationFromList(notification);

            // Mention and deadline entries are created with IsPersisted false and have no server
            // record, so they are only removed from the list.
            if (!notification.IsPersisted)
                return;

            await _notificationService.MarkAsReadAsync(notification.Id);
            _logger.LogInformation("✅ Уведомление {NotificationId} прочитано на сервере", notification.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при отметке уведомления {NotificationId} как прочитанного", notification.Id);
            ErrorMessage = "Не удалось отметить уведомление.";
        }
    }

    private void RemoveNotificationFromList(NotificationDto notification)
    {
        // Invoke runs the removal on the UI thread and waits for it before the counter is touched.
        WpfApp.Current.Dispatcher.Invoke(() =>
        {
            if (Notifications.Remove(notification))
                OnPropertyChanged(nameof(HasNotifications));
        });

        // The count drops only for an unread item and never goes below zero. With UnreadCount 3,
        // an unread item gives 2 and an already-read item leaves 3.
        if (!notification.IsRead && UnreadCount > 0)
            UnreadCount--;
    }

    private void TryShowWindowsToast(string title, string message, NotificationDto? notificationForBalloonClick = null)
    {
        try
        {
            var mainWindow = WpfApp.Current.MainWindow;
            // The balloon is skipped only when the panel is open and the main window is active; a
            // background or minimized window still gets it.
            if (IsOpen && mainWindow != null && mainWindow.IsActive)
                return;

            if (notificationForBalloonClick != null)
                _lastBalloonNotification = CloneNotification(notificationForBalloonClick);

            _trayIconService.ShowBalloonTip(title, message, System.Windows.Forms.ToolTipIcon.Info, 3000);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось показать balloon-уведомление");
        }
    }

    /// <summary>
    /// Field-by-field copy; any NotificationDto property not listed here stays at its default in
    /// the copy.
    /// </summary>
    private static NotificationDto CloneNotification(NotificationDto source) => new()
    {
        Id = source.Id,
        Type = source.Type,
        Message = source.Message,
        EntityType = source.EntityType,
        EntityId = source.EntityId,
        IsRead = source.IsRead,
        CreatedAt = source.CreatedAt,
        IsPersisted = source.IsPersisted,
        UserId = source.UserId
    };

    /// <summary>
    /// Отмечает все уведомления как прочитанные
    /// </summary>
    private async Task MarkAllAsReadAsync()
    {
        try
        {
            _logger.LogInformation("✅ Отметка всех уведомлений как прочитанных");

            // Local state is cleared only after the server call succeeds; on failure the list and
            // counter stay as they were.
            await _notificationService.MarkAllAsReadAsync();

            Notifications.Clear();
            OnPropertyChanged(nameof(HasNotifications));
            UnreadCount = 0;

            _logger.LogInformation("✅ Все уведомления отмечены как прочитанные");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при отметке всех уведомлений как прочитанных");
            ErrorMessage = "Не удалось отметить уведомления.";
        }
    }

    /// <summary>
    /// Переходит по связанной сущности уведомления
    /// </summary>
    private async Task NavigateToEntityAsync(NotificationDto? notification)
    {
        if (notification == null)
            return;

        // The panel is closed here, so NavigateFromNotificationAsync is told not to close it
        // again.
        IsOpen = false;
        await NavigateFromNotificationAsync(notification, closePanel: false);
    }

    private async Task NavigateFromNotificationAsync(NotificationDto notification, bool closePanel)
    {
        try
        {
            _logger.LogDebug("🔗 Навигация к сущности: Type={Type}, Id={Id}", notification.EntityType, notification.EntityId);

            if (closePanel)
                IsOpen = false;

            // Dismissal comes before routing, so the item is marked read even if navigation then
            // fails.
            await DismissNotificationAsync(notification);

            // Type is checked before EntityType. An unlisted EntityType, or one without an
            // EntityId, only dismisses the item. For example, a mention has EntityType "Message",
            // so clicking it just removes it.
            if (notification.Type == "UpdateAvailable")
            {
                _navigationService.NavigateTo<SettingsViewModel>();
            }
            else if (notification.EntityType == "Task" && notification.EntityId.HasValue)
            {
                // The task opens directly only when the main window's DataContext is the
                // MainViewModel; otherwise the tasks list is shown.
                if (WpfApp.Current.MainWindow?.DataContext is MainViewModel mainVm)
                    await mainVm.NavigateToTasksAndShowTaskAsync(notification.EntityId.Value);
                else
                    _navigationService.NavigateTo<TasksViewModel>();
            }
            else if (notification.EntityType == "Project" && notification.EntityId.HasValue)
            {
                var projectId = notification.EntityId.Value;
                // When the project is in the cache, its name and description go to the detail view
                // up front; otherwise only the id is passed.
                if (_projectSnapshotCache.TryGetProject(projectId, out var snapshot))
                    _navigationService.NavigateToProjectDetail(projectId, snapshot.Name, snapshot.Description);
                else
                    _navigationService.NavigateToProjectDetail(projectId);
            }
            else if (notification.EntityType == "Chat" && notification.EntityId.HasValue)
            {
                await NavigateToChatNotificationAsync(notification.EntityId.Value);
            }

            _logger.LogInformation("✅ Навигация к {Type} {Id} выполнена", notification.EntityType, notification.EntityId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при навигации к сущности");
            ErrorMessage = "Не удалось открыть связанный элемент.";
        }
    }

    private async Task NavigateToChatNotificationAsync(Guid chatId)
    {
        try
        {
            // All of the user's chats are fetched and searched by id. Only a project chat with a
            // non-empty related id leads anywhere.
            var chat = (await _chatService.GetUserChatsAsync()).FirstOrDefault(c => c.Id == chatId);
            if (chat != null &&
                string.Equals(chat.Type, "Project", StringComparison.OrdinalIgnoreCase) &&
                chat.RelatedEntityId is { } projectId &&
                projectId != Guid.Empty)
            {
                if (_projectSnapshotCache.TryGetProject(projectId, out var snapshot))
                    _navigationService.NavigateToProjectDetail(projectId, snapshot.Name, snapshot.Description);
                else
                    _navigationService.NavigateToProjectDetail(projectId);

                // The tab is switched only if navigation has already made the project detail view
                // the current one.
                if (_navigationService.CurrentViewModel is ProjectDetailViewModel detailVm)
                    detailVm.SelectedTabIndex = 2;

                return;
            }

            _logger.LogWarning("⚠️ Чат {ChatId} не найден или не проектный — навигация к обсуждению пропущена", chatId);
        }
        catch (Exception ex)
        {
            // Chat navigation failures are logged only; unlike the caller's catch, this one sets
            // no ErrorMessage.
            _logger.LogError(ex, "❌ Ошибка навигации к чату {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Обработчик получения нового уведомления через SignalR
    /// </summary>
    private void HandleNewNotification(Guid notificationId, string type, string message, string entityType, Guid? entityId, bool isRead, DateTime createdAt)
    {
        // IsPersisted true marks this entry as a server record, so dismissing it also marks it
        // read on the server.
        _logger.LogDebug("🔔 Получено новое уведомление: Type={Type}, Message={Message}", type, message);

        // Создаём объект уведомления
        var notification = new NotificationDto
        {
            Id = notificationId,
            Type = type,
            Message = message,
            EntityType = entityType,
            EntityId = entityId,
            IsRead = isRead,
            CreatedAt = createdAt,
            IsPersisted = true
        };

        // Добавляем в начало списка
        Notifications.Insert(0, notification);
        // HasNotifications is computed from the collection, so each change to Notifications is
        // followed by a manual notification.
        OnPropertyChanged(nameof(HasNotifications));

        // Увеличиваем счётчик непрочитанных
        if (!isRead)
        {
            // Already-read pushes are listed but neither counted nor announced. Unread ones pass
            // the notification along so a balloon click can navigate to it.
            UnreadCount++;
            TryShowWindowsToast("Вестор", message, notification);
        }
    }

    /// <summary>
    /// Обработчик упоминания пользователя
    /// </summary>
    private void HandleUserMentioned(Guid messageId, string chatName, string mentionedByUserName, string messagePreview)
    {
        _logger.LogDebug("💬 Упоминание в сообщении: Chat={ChatName}", chatName);

        // Mentions exist only on the client, with a fresh random id, local time, IsPersisted false
        // and the message id as the entity.
        var message = $"{mentionedByUserName} упомянул вас в чате '{chatName}': {messagePreview}";

        var notification = new NotificationDto
        {
            Id = Guid.NewGuid(),
            Type = "UserMentioned",
            Message = message,
            EntityType = "Message",
            EntityId = messageId,
            IsRead = false,
            CreatedAt = DateTime.Now,
            IsPersisted = false
        };

        Notifications.Insert(0, notification);
        OnPropertyChanged(nameof(HasNotifications));
        UnreadCount++;
        TryShowWindowsToast("Упоминание в чате", message);
    }

    /// <summary>
    /// Обработчик приближающегося дедлайна
    /// </summary>
    private void HandleDeadlineApproaching(Guid taskId, string taskTitle, DateTime deadline, double hoursRemaining)
    {
        _logger.LogDebug("⏰ Приближающийся дедлайн: {TaskTitle}", taskTitle);

        // F1 formats the hours with one decimal, so 5.04 shows as "5.0"; the culture decides the
        // decimal separator.
        var message = $"До дедлайна задачи '{taskTitle}' осталось {hoursRemaining:F1} ч";

        var notification = new NotificationDto
        {
            Id = Guid.NewGuid(),
            Type = "DeadlineApproaching",
            Message = message,
            EntityType = "Task",
            EntityId = taskId,
            IsRead = false,
            CreatedAt = DateTime.Now,
            IsPersisted = false
        };

        // Like mentions, deadline entries are local-only; EntityType "Task" lets a click in the
        // panel open the task.
        Notifications.Insert(0, notification);
        OnPropertyChanged(nameof(HasNotifications));
        UnreadCount++;
        TryShowWindowsToast("Приближается дедлайн", message);
    }

    public void Dispose()
    {
        // Must mirror the constructor's subscriptions exactly; list and counter state are left
        // untouched.
        _signalRService.OnNotificationReceived -= HandleNewNotification;
        _signalRService.OnUserMentioned -= HandleUserMentioned;
        _signalRService.OnDeadlineApproaching -= HandleDeadlineApproaching;
        _logger.LogDebug("NotificationsViewModel disposed");
    }
}
