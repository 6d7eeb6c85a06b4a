/*
 * Runs one chat screen: it finds a chat either by id, by scanning the user's chat list, or by its
 * owning entity through the server. It then joins the chat's SignalR group and loads the newest
 * page of messages, plus the project members when the chat belongs to a project. Sending, typing
 * notices and read receipts go out through the SignalR service. New messages, typing and read
 * events come back through its events, which the constructor subscribes and Dispose removes. Older
 * history is paged backwards from the oldest loaded message and prepended, and the count is raised
 * so the view can keep its scroll position. One of the Initialize methods must run first, since
 * sending, paging, attaching and event handling all do nothing while CurrentChat is null.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Communication.Configuration;
using BrameLor.Wpf.Models;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Services.Communication;
using BrameLor.Wpf.Services.SignalR;
using BrameLor.Wpf.ViewModels.Tasks;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BrameLor.Wpf.ViewModels.Communication
{
    /// <summary>
    /// ViewModel для управления чатом и сообщениями.
    /// </summary>
    public class ChatViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// A single shared entry for the "all" option. It is placed first in MentionSuggestions
        /// whenever the typed filter is empty or a prefix of "all". Its UserId of -1 never equals a
        /// real non-negative user id.
        /// </summary>
        private static readonly ProjectMemberModel AllMentionSentinel = new()
        {
            UserId = -1,
            FullName = "Разослать всем",
            Email = "all@local"
        };

        private readonly IChatService _chatService;
        private readonly SignalRService _signalRService;
        private readonly ILogger<ChatViewModel> _logger;
        private readonly ICurrentUserService _currentUserService;
        private readonly Func<AttachFileToTaskViewModel> _attachFileViewModelFactory;
        private readonly IFileService _fileService;
        private readonly IProjectMemberService _projectMemberService;
        private readonly ISnackbarMessageQueue _snackbarMessageQueue;
        /// <summary>
        /// Read once from IOptions.Value in the constructor. MaxAttachmentsPerMessage caps how many
        /// files PendingAttachments may hold.
        /// </summary>
        private readonly ChatSettings _chatSettings;

        /// <summary>
        /// Used for both the first load and each older page. A page shorter than this ends paging:
        /// 50 returned leaves HasMoreMessages true, while 37 sets it false.
        /// </summary>
        private const int PageSize = 50;

        private ChatDto? _currentChat;

        public ChatDto? CurrentChat
        {
            get => _currentChat;
            // The setter is private so only the Initialize paths change the chat. The three
            // computed properties depend on CurrentChat and get no notification of their own, so
            // they are raised here, but only when SetProperty reports a real change.
            private set
            {
                if (SetProperty(ref _currentChat, value))
                {
                    OnPropertyChanged(nameof(ChatName));
                    OnPropertyChanged(nameof(IsContextualChat));
                    OnPropertyChanged(nameof(ShowProjectChatChrome));
                }
            }
        }

        /// <summary>Вложения и @упоминания — только в чате проекта.</summary>
        public bool ShowProjectChatChrome =>
            CurrentChat is { Type: "Project", RelatedEntityId: { } pid } && pid != Guid.Empty;

        /// <summary>
        /// Falls back to -1 when no user is known. ReplyToSenderWithQuote and
        /// SyncMentionPopupFromView skip their "is this me" checks when the value is negative.
        /// </summary>
        public long CurrentUserId => _currentUserService.UserId ?? -1;

        private bool _isMentionPopupOpen;

        public bool IsMentionPopupOpen
        {
            get => _isMentionPopupOpen;
            set => SetProperty(ref _isMentionPopupOpen, value);
        }

        /// <summary>
        /// -1 means nothing is selected. SyncMentionPopupFromView sets it to 0 whenever at least
        /// one suggestion exists.
        /// </summary>
        private int _selectedMentionIndex = -1;

        public int SelectedMentionIndex
        {
            get => _selectedMentionIndex;
            set => SetProperty(ref _selectedMentionIndex, value);
        }

        /// <summary>
        /// Refilled on each initialize and sorted by FullName. It stays empty for chats that are
        /// not project chats, and it is the source list for mention suggestions.
        /// </summary>
        public ObservableCollection<ProjectMemberModel> ProjectChatMembers { get; } = new();

        /// <summary>
        /// Rebuilt from scratch on every SyncMentionPopupFromView call and cleared once a pick is
        /// applied.
        /// </summary>
        public ObservableCollection<ProjectMemberModel> MentionSuggestions { get; } = new();

        /// <summary>Запрос фокуса на поле ввода сообщения.</summary>
        public event EventHandler? MessageInputFocusRequested;

        /// <summary>Прокрутка ленты вниз после загрузки сообщений.</summary>
        public event Action? MessagesChanged;

        /// <summary>После догрузки истории вверх — для компенсации скролла.</summary>
        public event Action<int>? OlderMessagesPrepended;
        /// <summary>
        /// The placeholder also stays in place when the chat could not be found, because
        /// CurrentChat remains null then.
        /// </summary>
        public string ChatName => CurrentChat?.Name ?? "Загрузка...";
        public bool IsContextualChat => CurrentChat?.Type is "Task" or "Project";
        public string MessageInput
        {
            get => _messageInput;
            set
            {
                // Each real change re-evaluates command states, since Send depends on the text. A
                // typing notice goes out only for non-blank text and only when more than 3 seconds
                // have passed since the last successful notice. With keystrokes at 0 s, 1 s and
                // 3.5 s, notices go out at 0 s and 3.5 s. Programmatic changes such as quote or
                // mention insertion take the same path.
                if (SetProperty(ref _messageInput, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                    if (!string.IsNullOrWhiteSpace(value) &&
                        (DateTime.Now - _lastTypingNotificationSent).TotalSeconds > 3)
                    {
                        _ = SendUserTypingIndicatorAsync();
                    }
                }
            }
        }
        public MessageDto? ReplyToMessage
        {
            get => _replyToMessage;
            set
            {
                if (SetProperty(ref _replyToMessage, value))
                {
                    OnPropertyChanged(nameof(IsReplying));
                }
            }
        }
        public bool IsReplying => ReplyToMessage != null;
        /// <summary>
        /// Kept oldest-first: the first page is sorted ascending, older pages are inserted at index
        /// 0, and live messages are appended at the end.
        /// </summary>
        public ObservableCollection<MessageDto> Messages { get; } = new();
        /// <summary>
        /// Set by HandleUserTyping and cleared by its 3-second timer, or sooner when a message
        /// arrives from the same user name.
        /// </summary>
        public bool IsUserTyping
        {
            get => _isUserTyping;
            set => SetProperty(ref _isUserTyping, value);
        }
        public string TypingUserName
        {
            get => _typingUserName;
            set => SetProperty(ref _typingUserName, value);
        }

        /// <summary>Файлы, ожидающие отправки.</summary>
        public ObservableCollection<PendingChatAttachment> PendingAttachments { get; } = new();

        /// <summary>
        /// Not backed by a field. OnPendingAttachmentsChanged raises the change notification for it
        /// on every add, remove or clear.
        /// </summary>
        public bool HasPendingAttachments => PendingAttachments.Count > 0;

        public ICommand SendMessageCommand { get; }
        public ICommand LoadMoreMessagesCommand { get; }
        public ICommand ReplyToMessageCommand { get; }
        public ICommand CancelReplyCommand { get; }
        public ICommand AttachFileCommand { get; }
        public ICommand RemovePendingAttachmentCommand { get; }
        public ICommand OpenChatAttachmentCommand { get; }
        public ICommand ReplyToSenderCommand { get; }
        public ICommand InsertMentionFromSidebarCommand { get; }
        public ICommand InsertAllMentionCommand { get; }
        /// <summary>
        /// While true, both CanSendMessage and CanOpenAttachDialog return false.
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }
        public bool IsLoadingMore
        {
            get => _isLoadingMore;
            set => SetProperty(ref _isLoadingMore, value);
        }
        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                if (SetProperty(ref _errorMessage, value))
                {
                    OnPropertyChanged(nameof(HasError));
                }
            }
        }
        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
        /// <summary>
        /// Starts true and is recomputed from the size of every page that is fetched.
        /// </summary>
        public bool HasMoreMessages
        {
            get => _hasMoreMessages;
            set => SetProperty(ref _hasMoreMessages, value);
        }

        /// <summary>
        /// Starts false and is reset to false on every initialize and first-page load, so paging
        /// stays off until something sets it through this public setter.
        /// </summary>
        public bool LoadOlderEnabled
        {
            get => _loadOlderEnabled;
            set => SetProperty(ref _loadOlderEnabled, value);
        }
        private string _messageInput = string.Empty;
        private MessageDto? _replyToMessage;
        private bool _isUserTyping;
        private string _typingUserName = string.Empty;
        private bool _isLoading;
        private bool _isLoadingMore;
        private string _errorMessage = string.Empty;
        private bool _hasMoreMessages = true;
        private bool _loadOlderEnabled;
        /// <summary>
        /// Replaced on each typing event, so only the most recent 3-second countdown clears the
        /// indicator.
        /// </summary>
        private System.Timers.Timer? _typingIndicatorTimer;
        /// <summary>
        /// MinValue makes the first non-blank keystroke always pass the 3-second check.
        /// </summary>
        private DateTime _lastTypingNotificationSent = DateTime.MinValue;
        /// <summary>
        /// Start index in the input text of the mention being typed, as returned by
        /// ChatMentionParser, or -1 when no mention is active. TryApplyMentionPick refuses to edit
        /// while it is -1.
        /// </summary>
        private int _mentionAnchorIndex = -1;
        public ChatViewModel(
            IChatService chatService,
            SignalRService signalRService,
            ILogger<ChatViewModel> logger,
            ICurrentUserService currentUserService,
            Func<AttachFileToTaskViewModel> attachFileViewModelFactory,
            IFileService fileService,
            IProjectMemberService projectMemberService,
            ISnackbarMessageQueue snackbarMessageQueue,
            IOptions<ChatSettings> chatSettings)
        {
            _chatService = chatService;
            _signalRService = signalRService;
            _logger = logger;
            _currentUserService = currentUserService;
            _attachFileViewModelFactory = attachFileViewModelFactory;
            _fileService = fileService;
            _projectMemberService = projectMemberService;
            _snackbarMessageQueue = snackbarMessageQueue;
            _chatSettings = chatSettings.Value;

            // Keeps HasPendingAttachments and the Send command state in step with the attachment
            // list. Dispose removes this handler.
            PendingAttachments.CollectionChanged += OnPendingAttachmentsChanged;

            // Send is enabled by text or attachments. SendMessageAsync catches its own errors, so
            // the async lambda does not throw out of the command.
            SendMessageCommand = new RelayCommand(async _ => await SendMessageAsync(), _ => CanSendMessage());
            // Uses the same conditions that LoadMoreMessagesAsync checks on entry. The method is
            // public, so it repeats them for direct callers.
            LoadMoreMessagesCommand = new RelayCommand(async _ => await LoadMoreMessagesAsync(), _ => LoadOlderEnabled && HasMoreMessages && !IsLoadingMore);
            ReplyToMessageCommand = new RelayCommand(SetReplyToMessage);
            CancelReplyCommand = new RelayCommand(_ => ReplyToMessage = null);
            AttachFileCommand = new AsyncRelayCommand(OpenAttachDialogAsync, CanOpenAttachDialog);
            RemovePendingAttachmentCommand = new RelayCommand(p =>
            {
                if (p is PendingChatAttachment a)
                {
                    PendingAttachments.Remove(a);
                }
            });
            // Fire-and-forget is acceptable here because OpenChatAttachmentAsync reports every
            // failure itself through the snackbar.
            OpenChatAttachmentCommand = new RelayCommand(p => { _ = OpenChatAttachmentAsync(p as ChatMessageAttachmentItem); });
            ReplyToSenderCommand = new RelayCommand(p => ReplyToSenderWithQuote(p as MessageDto));
            InsertMentionFromSidebarCommand = new RelayCommand(p => InsertMentionForMember(p as ProjectMemberModel));
            InsertAllMentionCommand = new RelayCommand(_ => InsertAllMention());

            // Подписываемся на SignalR события.
            // Подписки на уровне клиента (группы чатов) будут добавляться при InitializeAsync.
            _signalRService.OnMessageReceived += HandleNewMessage;
            // These hub events carry messages from any chat. Each handler compares the chat id
            // with CurrentChat and ignores the rest, so one service can feed several view models.
            _signalRService.OnUserTyping += HandleUserTyping;
            _signalRService.OnMessagesRead += HandleMessagesRead;
            
            _logger.LogDebug("ChatViewModel создан");
        }
        /// <summary>
        /// Инициализирует View Model для конкретного чата.
        /// </summary>
        public async Task InitializeAsync(Guid chatId)
        {
            try
            {
                IsLoading = true;
                ErrorMessage = string.Empty;

                // Files queued in a previous chat's composer are dropped, so they can't be sent to
                // the new chat.
                PendingAttachments.Clear();

                LoadOlderEnabled = false;
                _logger.LogInformation("🔄 Инициализация чата {ChatId}", chatId);

                // Получаем список чатов и находим нужный
                var chats = await _chatService.GetUserChatsAsync();
                // The chat is found by a linear search over all of the user's chats. When there is
                // no match, the method sets the error and returns before joining any group.
                CurrentChat = chats.FirstOrDefault(c => c.Id == chatId);

                if (CurrentChat == null)
                {
                    ErrorMessage = "Чат не найден";
                    _logger.LogWarning("⚠️ Чат {ChatId} не найден", chatId);
                    return;
                }

                // Присоединяемся к SignalR группе
                await _signalRService.JoinChatAsync(chatId.ToString());

                // Runs after the group join. LoadMessagesAsync rethrows its failures, so the catch
                // below shows the generic error and the member load is skipped. Member-load
                // failures are swallowed inside LoadProjectMembersAsync.
                await LoadMessagesAsync();
                await LoadProjectMembersAsync();

                _logger.LogInformation("✅ Чат {ChatId} инициализирован, сообщений: {Count}", chatId, Messages.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Ошибка при инициализации чата {ChatId}", chatId);
                ErrorMessage = "Не удалось загрузить чат. Попробуйте позже.";
            }
            finally
            {
                // Also runs on the early return for a missing chat, so the loading state never
                // sticks.
                IsLoading = false;
            }
        }
        /// <summary>
        /// Инициализирует View Model для чата, привязанного к сущности (Task / Project).
        /// </summary>
        public async Task InitializeByEntityAsync(string entityType, Guid entityId)
        {
            // Follows the same sequence as InitializeAsync, except the chat is fetched from the
            // server by entity type and id instead of being searched in the user's list.
            try
            {
                IsLoading = true;
                ErrorMessage = string.Empty;

                PendingAttachments.Clear();

                LoadOlderEnabled = false;
                _logger.LogInformation("🔄 Инициализация чата для {EntityType} {EntityId}", entityType, entityId);

                // Получаем чат по сущности напрямую с сервера
                CurrentChat = await _chatService.GetChatByEntityAsync(entityType, entityId);

                if (CurrentChat == null)
                {
                    ErrorMessage = $"Чат для {entityType} не найден";
                    _logger.LogWarning("⚠️ Чат для {EntityType} {EntityId} не найден", entityType, entityId);
                    return;
                }

                // Присоединяемся к SignalR группе чата
                await _signalRService.JoinChatAsync(CurrentChat.Id.ToString());

                // Загружаем сообщения
                await LoadMessagesAsync();
                await LoadProjectMembersAsync();

                _logger.LogInformation("✅ Чат для {EntityType} {EntityId} инициализирован", entityType, entityId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Ошибка при инициализации чата для {EntityType} {EntityId}", entityType, entityId);
                ErrorMessage = "Не удалось загрузить чат. Попробуйте позже.";
            }
            finally
            {
                IsLoading = false;
            }
        }
        /// <summary>
        /// Перегрузка для использования в XAML (параметры как строки).
        /// </summary>
        public async Task InitializeForEntityAsync(string entityType, string entityIdString)
        {
            // An unparsable id only sets the error. IsLoading, CurrentChat and the message list
            // are left as they were.
            if (Guid.TryParse(entityIdString, out var entityId))
            {
                await InitializeByEntityAsync(entityType, entityId);
            }
            else
            {
                _logger.LogError("❌ Некорректный formат EntityId: {EntityIdString}", entityIdString);
                ErrorMessage = "Некорректный идентификатор сущности.";
            }
        }
        private async Task LoadMessagesAsync()
        {
            // Loads page 0 with no cursor, the first page, and replaces the whole list. It is
            // called only from the Initialize paths.
            if (CurrentChat == null)
                return;
            try
            {
                LoadOlderEnabled = false;
                _logger.LogDebug("📡 Загрузка сообщений чата {ChatId}", CurrentChat.Id);

                var messages = await _chatService.GetChatMessagesAsync(
                    chatId: CurrentChat.Id,
                    pageSize: PageSize,
                    pageNumber: 0
                );

                // The list is cleared only after the fetch has succeeded, so a failed request
                // leaves the previous messages on screen.
                Messages.Clear();

                // Sorted ascending so the newest message ends up last, which lets the view scroll
                // to the bottom on MessagesChanged.
                foreach (var message in messages.OrderBy(m => m.SentAt))
                {
                    Messages.Add(message);
                }

                HasMoreMessages = messages.Count >= PageSize;
                // Passing the live collection is safe because the ids are collected with ToList
                // before the first await inside MarkOthersMessagesReadAsync.
                _ = MarkOthersMessagesReadAsync(Messages);

                _logger.LogInformation("✅ Загружено {Count} сообщений для чата {ChatId}", messages.Count, CurrentChat.Id);
                MessagesChanged?.Invoke();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Ошибка при загрузке сообщений чата {ChatId}", CurrentChat.Id);
                // Rethrown so the calling Initialize method sets the user-facing error and skips
                // the member load.
                throw;
            }
        }

        private async Task LoadProjectMembersAsync()
        {
            // Cleared up front so a task chat, or a project chat without an id, ends up with no
            // members and no mention candidates.
            ProjectChatMembers.Clear();
            if (!ShowProjectChatChrome || CurrentChat?.RelatedEntityId is not { } projectId)
            {
                return;
            }

            try
            {
                var list = await _projectMemberService.GetMembersAsync(projectId);
                foreach (var m in list.OrderBy(x => x.FullName))
                {
                    ProjectChatMembers.Add(m);
                }
            }
            catch (Exception ex)
            {
                // Only logged: the chat still works, but mention suggestions and the sidebar stay
                // empty.
                _logger.LogWarning(ex, "Не удалось загрузить участников проекта {ProjectId} для чата", projectId);
            }
        }

        private void OnPendingAttachmentsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(HasPendingAttachments));
            CommandManager.InvalidateRequerySuggested();
        }

        private bool CanOpenAttachDialog()
        {
            // Attachments are limited to project chats, because the chat's RelatedEntityId is what
            // the file dialog uses as the project id.
            return ShowProjectChatChrome && CurrentChat != null && !IsLoading;
        }

        private async Task OpenAttachDialogAsync()
        {
            // For a project chat, RelatedEntityId holds the project id that the file picker is
            // scoped to.
            if (CurrentChat?.RelatedEntityId is not { } projectId)
            {
                return;
            }

            try
            {
                var attachVm = _attachFileViewModelFactory();
                await attachVm.InitializeForChatAsync(projectId);
                object? result = null;
                // Tries each dialog host in turn and stops at the first one that opens. A host
                // that throws is logged at debug level and the next is tried. If both fail, result
                // stays null and nothing is added.
                foreach (var hostId in new[] { "ProjectDetailDialogHost", "RootDialog" })
                {
                    try
                    {
                        result = await DialogHost.Show(attachVm, hostId);
                        break;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Диалог вложения: не удалось открыть в {HostId}", hostId);
                    }
                }

                // Only an explicit true result counts. Cancelling, or any other close value, adds
                // nothing.
                if (result is bool ok && ok)
                {
                    var fid = attachVm.SelectedFile?.Id;
                    if (fid is not { } fileId)
                    {
                        return;
                    }

                    var maxAttachments = _chatSettings.MaxAttachmentsPerMessage;
                    // The cap is checked before the duplicate check. For example, with a limit of
                    // 5 and 5 files already pending, the user sees the limit message even if the
                    // chosen file is already in the list.
                    if (PendingAttachments.Count >= maxAttachments)
                    {
                        _snackbarMessageQueue.Enqueue(new NotificationMessage(
                            $"Не более {maxAttachments} файлов в одном сообщении.",
                            NotificationType.Information));
                        return;
                    }
                    if (PendingAttachments.Any(p => p.FileId == fileId))
                    {
                        _snackbarMessageQueue.Enqueue(new NotificationMessage(
                            "Этот файл уже в списке вложений.",
                            NotificationType.Information));
                        return;
                    }

                    // The null-forgiving operator holds because fileId was just read from this
                    // same SelectedFile.
                    PendingAttachments.Add(new PendingChatAttachment(fileId, attachVm.SelectedFile!.Name));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка диалога вложения для чата");
                _snackbarMessageQueue.Enqueue(new NotificationMessage(
                    "Не удалось открыть выбор файла.",
                    NotificationType.Error));
            }
        }

        private bool CanSendMessage()
        {
            if (CurrentChat == null || IsLoading)
                return false;
            // Either non-blank text or at least one attachment is enough, so a message made only
            // of attachments goes out with empty content.
            return !string.IsNullOrWhiteSpace(MessageInput) || HasPendingAttachments;
        }

        private async Task SendMessageAsync()
        {
            if (!CanSendMessage() || CurrentChat == null)
                return;
            try
            {
                _logger.LogDebug("📤 Отправка сообщения в чат {ChatId}, вложений: {Count}",
                    CurrentChat.Id, PendingAttachments.Count);

                // The trimmed text may be empty when attachments exist. The check below repeats
                // the send rule on the trimmed value.
                var content = MessageInput.Trim();
                if (!HasPendingAttachments && string.IsNullOrWhiteSpace(content))
                {
                    return;
                }

                var replyToId = ReplyToMessage?.Id.ToString();
                var attachments = PendingAttachments
                    .Select(p => new ChatAttachmentSubmitItem
                    {
                        FileId = p.FileId,
                        DisplayName = p.DisplayName
                    })
                    .ToList();

                // The message is sent through the hub and is not added to Messages here. In the
                // shown code the list grows only through loading and HandleNewMessage.
                await _signalRService.SendMessageAsync(CurrentChat.Id.ToString(), content, replyToId, attachments);

                // The composer is cleared only after the hub call returns, so a failed send keeps
                // the text, reply target and attachments for a retry.
                MessageInput = string.Empty;
                ReplyToMessage = null;

                PendingAttachments.Clear();

                _logger.LogInformation("✅ Сообщение отправлено в чат {ChatId}", CurrentChat.Id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Ошибка при отправке сообщения в чат {ChatId}", CurrentChat?.Id);
                ErrorMessage = "Не удалось отправить сообщение. Попробуйте еще раз.";
            }
        }
        public async Task LoadMoreMessagesAsync()
        {
            // The same guard as the command's can-execute check, plus a null check on the chat,
            // which the body needs.
            if (!LoadOlderEnabled || !HasMoreMessages || IsLoadingMore || CurrentChat == null)
                return;
            try
            {
                IsLoadingMore = true;
                _logger.LogDebug("📡 Загрузка дополнительных сообщений для чата {ChatId}", CurrentChat.Id);
                // The oldest loaded SentAt acts as the paging cursor. With an empty list there is
                // no cursor, and the early return still reaches the finally block.
                var oldestMessage = Messages
                    .OrderBy(m => m.SentAt)
                    .FirstOrDefault();

                if (oldestMessage == null)
                    return;
                var moreMessages = await _chatService.GetChatMessagesAsync(
                    chatId: CurrentChat.Id,
                    pageSize: PageSize,
                    pageNumber: 0,
                    before: oldestMessage.SentAt
                );

                // Inserting at index 0 in descending order leaves the page ascending at the front.
                // A page of t3, t1, t2 is inserted as t3, then t2, then t1, giving t1, t2, t3
                // ahead of the existing messages.
                foreach (var msg in moreMessages.OrderByDescending(m => m.SentAt))
                {
                    Messages.Insert(0, msg);
                }

                HasMoreMessages = moreMessages.Count >= PageSize;

                _logger.LogInformation("✅ Загружено еще {Count} сообщений для чата {ChatId}", moreMessages.Count, CurrentChat.Id);
                // The count lets the view shift its scroll offset by the number of rows added
                // above. Nothing is raised for an empty page.
                if (moreMessages.Count > 0)
                {
                    OlderMessagesPrepended?.Invoke(moreMessages.Count);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Ошибка при загрузке дополнительных сообщений для чата {ChatId}", CurrentChat?.Id);
                // Unlike the first load, errors here are shown but not rethrown, because the
                // command has no caller to handle them.
                ErrorMessage = "Не удалось загрузить дополнительные сообщения.";
            }
            finally
            {
                IsLoadingMore = false;
            }
        }
        private void SetReplyToMessage(object? parameter)
        {
            // Parameters that are not a MessageDto, including null, are ignored.
            if (parameter is MessageDto message)
            {
                ReplyToMessage = message;
                _logger.LogDebug("💬 Ответ на сообщение {MessageId}", message.Id);
            }
        }
        private async Task SendUserTypingIndicatorAsync()
        {
            if (CurrentChat == null)
                return;
            try
            {
                await _signalRService.SendUserTypingAsync(CurrentChat.Id.ToString());
                // The time is stamped only after a successful hub call, so a failed notice is
                // retried on the next keystroke instead of waiting 3 seconds.
                _lastTypingNotificationSent = DateTime.Now;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "⚠️ Ошибка при отправке индикатора печати");
            }
        }

        /// <summary>
        /// Подсветка списка @ по тексту целиком и позиции курсора (вызов из code-behind).
        /// </summary>
        public void SyncMentionPopupFromView(string fullText, int caret)
        {
            // Outside project chats the popup is always kept closed, and all mention state is
            // reset on every call.
            if (!ShowProjectChatChrome)
            {
                IsMentionPopupOpen = false;
                _mentionAnchorIndex = -1;
                MentionSuggestions.Clear();
                SelectedMentionIndex = -1;
                return;
            }

            // Returns the mention being typed at the caret, with its start index and filter text,
            // or null when the caret is not inside one.
            var span = ChatMentionParser.TryGetActiveMention(fullText, caret);
            if (span == null)
            {
                IsMentionPopupOpen = false;
                _mentionAnchorIndex = -1;
                MentionSuggestions.Clear();
                SelectedMentionIndex = -1;
                return;
            }

            _mentionAnchorIndex = span.Value.Start;
            var q = span.Value.Filter;
            MentionSuggestions.Clear();
            // The "all" entry appears when the filter is empty or a case-insensitive prefix of
            // "all": "", "a" and "AL" show it, while "x" and "alls" do not.
            if (string.IsNullOrEmpty(q) || "all".StartsWith(q, StringComparison.OrdinalIgnoreCase))
            {
                MentionSuggestions.Add(AllMentionSentinel);
            }

            foreach (var m in ProjectChatMembers)
            {
                // The current user is never offered as a mention target. The check is skipped when
                // the user id is unknown, which is -1.
                if (CurrentUserId >= 0 && m.UserId == CurrentUserId)
                {
                    continue;
                }

                // Members without a mention token can't be inserted, so they are left out of the
                // suggestions.
                var token = ProjectChatMentionHelper.GetMentionToken(m);
                if (string.IsNullOrEmpty(token))
                {
                    continue;
                }

                // A member matches when the filter is a case-insensitive substring of either the
                // token or the full name. An empty filter matches everyone.
                if (!string.IsNullOrEmpty(q)
                    && !token.Contains(q, StringComparison.OrdinalIgnoreCase)
                    && !m.FullName.Contains(q, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                MentionSuggestions.Add(m);
            }

            // The popup opens only when there is something to show, with the first entry
            // preselected.
            IsMentionPopupOpen = MentionSuggestions.Count > 0;
            SelectedMentionIndex = MentionSuggestions.Count > 0 ? 0 : -1;
        }

        public bool TryApplyMentionPick(ProjectMemberModel member, string fullText, int caret, out string newText, out int newCaret)
        {
            // The outputs default to the unchanged text and caret, so a false return can be
            // ignored safely.
            newText = fullText;
            newCaret = caret;
            var token = ProjectChatMentionHelper.GetMentionToken(member);
            if (string.IsNullOrEmpty(token) || _mentionAnchorIndex < 0)
            {
                return false;
            }

            var a = _mentionAnchorIndex;
            // The anchor was stored during an earlier sync, and the text may have become shorter
            // since then.
            if (a > fullText.Length)
            {
                return false;
            }

            var before = fullText[..a];
            var safeCaret = Math.Min(caret, fullText.Length);
            var after = fullText[safeCaret..];
            // Replaces the typed mention, from its start to the caret, with "@token " and keeps
            // the rest of the text. For example, "hi @iv there" with anchor 3, caret 6 and token
            // "ivan" becomes "hi @ivan  there" with the new caret at 3 + 4 + 2 = 9.
            newText = before + "@" + token + " " + after;
            newCaret = a + token.Length + 2; // @ + token + space
            // Popup state is reset only when a pick has been applied. Refused picks leave it open.
            IsMentionPopupOpen = false;
            _mentionAnchorIndex = -1;
            MentionSuggestions.Clear();
            SelectedMentionIndex = -1;
            return true;
        }

        public void MoveMentionSelection(int delta)
        {
            if (!IsMentionPopupOpen || MentionSuggestions.Count == 0)
            {
                return;
            }

            // The index is clamped and does not wrap: with 3 suggestions, delta +1 from index 2
            // stays at 2, and delta -1 from 0 stays at 0.
            var i = SelectedMentionIndex + delta;
            if (i < 0)
            {
                i = 0;
            }

            if (i >= MentionSuggestions.Count)
            {
                i = MentionSuggestions.Count - 1;
            }

            SelectedMentionIndex = i;
        }

        private async Task OpenChatAttachmentAsync(ChatMessageAttachmentItem? item)
        {
            // Items with no file id are ignored without any message.
            if (item == null || item.FileId == Guid.Empty)
            {
                return;
            }

            try
            {
                var virtualPath = item.VirtualPath;
                // The file is opened by its virtual path, not its id. Without a path the user is
                // told to reload the messages.
                if (string.IsNullOrWhiteSpace(virtualPath))
                {
                    _snackbarMessageQueue.Enqueue(new NotificationMessage(
                        "Путь к файлу неизвестен. Перезайдите в чат или обновите сообщения.",
                        NotificationType.Information));
                    return;
                }

                // A false result from OpenFileAsync is reported separately from exceptions.
                // Exceptions show their own message text.
                if (!await _fileService.OpenFileAsync(virtualPath))
                {
                    _snackbarMessageQueue.Enqueue(new NotificationMessage(
                        "Не удалось открыть файл. Запустите VFS (виртуальный диск проекта).",
                        NotificationType.Error));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка открытия вложения чата");
                _snackbarMessageQueue.Enqueue(new NotificationMessage(
                    "Не удалось открыть файл: " + ex.Message,
                    NotificationType.Error));
            }
        }

        private void ReplyToSenderWithQuote(MessageDto? msg)
        {
            if (msg == null)
            {
                return;
            }

            // The user's own messages are not quoted. The check is skipped when the user id is
            // unknown.
            if (CurrentUserId >= 0 && msg.UserId == CurrentUserId)
            {
                return;
            }

            ReplyToMessage = msg;
            // Line breaks are flattened to spaces so the quote fits on one line. Text longer than
            // 200 characters is cut to its first 200 plus an ellipsis, so 250 characters become
            // 200 plus "…".
            var text = (msg.Content ?? string.Empty).Replace("\r\n", " ").Replace("\n", " ").Trim();
            if (text.Length > 200)
            {
                text = text[..200] + "…";
            }

            var quote = $"> {msg.UserName}: {text}{Environment.NewLine}{Environment.NewLine}";
            // The quote and a blank line are placed in front of any text already typed. This
            // assignment goes through the MessageInput setter, so it can also send a typing
            // notice.
            MessageInput = string.IsNullOrEmpty(MessageInput)
                ? quote
                : quote + MessageInput;
            CommandManager.InvalidateRequerySuggested();
            MessageInputFocusRequested?.Invoke(this, EventArgs.Empty);
        }

        private void InsertMentionForMember(ProjectMemberModel? member)
        {
            var token = ProjectChatMentionHelper.GetMentionToken(member);
            // A null member also yields an empty token and produces the same no-e-mail notice.
            if (string.IsNullOrEmpty(token))
            {
                _snackbarMessageQueue.Enqueue(new NotificationMessage(
                    "У участника нет e-mail в карточке — упоминание по @ недоступно.",
                    NotificationType.Information));
                return;
            }

            InsertMentionToken(token);
        }

        private void InsertAllMention()
        {
            InsertMentionToken("all");
        }

        private void InsertMentionToken(string token)
        {
            var mention = "@" + token + " ";
            // Always appends at the end, whatever the caret position, with exactly one separating
            // space: "hello" and "hello " both become "hello @x ".
            MessageInput = string.IsNullOrEmpty(MessageInput)
                ? mention
                : MessageInput + (MessageInput.EndsWith(' ') ? string.Empty : " ") + mention;
            CommandManager.InvalidateRequerySuggested();
            MessageInputFocusRequested?.Invoke(this, EventArgs.Empty);
        }

        private void HandleUserTyping(string chatId, long userId, string userName, DateTime timestamp)
        {
            // Chat ids arrive as strings here, so they are compared in their string form.
            if (CurrentChat == null || CurrentChat.Id.ToString() != chatId)
                return;
            // Typing events echoed back for the current user are ignored.
            if (_currentUserService.UserId == userId)
                return;
            _logger.LogDebug("⌨️ Пользователь печатает в чате {ChatId}: {UserName}", chatId, userName);
            IsUserTyping = true;
            TypingUserName = string.IsNullOrEmpty(userName) ? "Пользователь" : userName;
            _typingIndicatorTimer?.Stop();
            // Each event stops the previous timer and starts a new 3-second one. Stopping the
            // timer inside its own handler makes it fire once, since System.Timers.Timer repeats
            // by default.
            _typingIndicatorTimer = new System.Timers.Timer(3000);
            _typingIndicatorTimer.Elapsed += (s, e) =>
            {
                IsUserTyping = false;
                TypingUserName = string.Empty;
                _typingIndicatorTimer?.Stop();
            };
            _typingIndicatorTimer.Start();
        }
        private void HandleMessagesRead(string chatId, List<Guid> messageIds)
        {
            if (CurrentChat == null || CurrentChat.Id.ToString() != chatId)
                return;
            _logger.LogDebug("✅ Сообщения прочитаны в чате {ChatId}: {Count}", chatId, messageIds.Count);
            // Only messages that are currently loaded are updated. Ids for messages not in the
            // list are skipped.
            foreach (var messageId in messageIds)
            {
                var message = Messages.FirstOrDefault(m => m.Id == messageId);
                if (message != null)
                {
                    message.IsRead = true;
                }
            }
        }

        /// <summary>
        /// Others' unread messages on screen are reported read through the hub (MessagesRead), which
        /// stores the receipt and tells the chat; a failure only loses the receipt.
        /// </summary>
        private async Task MarkOthersMessagesReadAsync(IEnumerable<MessageDto> messages)
        {
            // The ids are built before the chat check and before the first await. An unknown user
            // id of -1 is compared as is, and the ids are sent as strings.
            var ids = messages.Where(m => !m.IsRead && m.UserId != CurrentUserId).Select(m => m.Id.ToString()).ToList();
            if (CurrentChat == null || ids.Count == 0)
                return;
            try
            {
                await _signalRService.MarkMessagesAsReadAsync(CurrentChat.Id.ToString(), ids);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Не удалось отметить сообщения прочитанными в чате {ChatId}", CurrentChat.Id);
            }
        }

        private void HandleNewMessage(MessageDto dto)
        {
            // Unlike the typing and read handlers, this one compares Guid chat ids directly.
            if (CurrentChat == null || CurrentChat.Id != dto.ChatId)
                return;
            // Normalised so that code reading Attachments on live messages gets an empty list
            // instead of null.
            dto.Attachments ??= new List<ChatMessageAttachmentItem>();
            _logger.LogDebug("💬 Получено новое сообщение {MessageId} в чат {ChatId}", dto.Id, dto.ChatId);

            // Appended at the end, because a live message is the newest one, and then reported as
            // read if it came from someone else.
            Messages.Add(dto);
            _ = MarkOthersMessagesReadAsync(new[] { dto });

            // A message from the person shown as typing ends their typing indicator straight away,
            // without waiting for the timer. The match is by user name.
            if (IsUserTyping && TypingUserName == dto.UserName)
            {
                IsUserTyping = false;
                TypingUserName = string.Empty;
            }
        }
        public void Dispose()
        {
            // Removing every subscription stops the long-lived SignalR service from keeping this
            // view model alive and calling into it after disposal.
            PendingAttachments.CollectionChanged -= OnPendingAttachmentsChanged;

            _signalRService.OnMessageReceived -= HandleNewMessage;
            _signalRService.OnUserTyping -= HandleUserTyping;
            _signalRService.OnMessagesRead -= HandleMessagesRead;

            if (CurrentChat != null)
            {
                try
                {
                    // Leaving the group is fire-and-forget, so the log line below records the
                    // request being made, not its completion.
                    _ = _signalRService.LeaveChatAsync(CurrentChat.Id.ToString());
                    _logger.LogInformation("🚪 Покинули чат {ChatId}", CurrentChat.Id);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "⚠️ Ошибка при выходе из чата {ChatId}", CurrentChat.Id);
                }
            }

            // Stops any pending countdown so it can't change the typing properties after disposal.
            _typingIndicatorTimer?.Stop();
            _typingIndicatorTimer?.Dispose();

            _logger.LogDebug("ChatViewModel disposed");
        }
    }
}
