/*
 * Backs the dialog that creates a task. It loads statuses, priorities, users and, when needed,
 * projects from services. It lets the user pick assignees, auditors and files, sends one create
 * command, and then attaches the chosen files to the task the server returns. Callers run one of
 * the two InitializeAsync overloads first: the Guid overload fixes the project and loads its
 * members as candidate assignees, while the string overload shows a project picker whose selection
 * reloads those members. Assignees and auditors each live in an Available/Selected pair of
 * collections that picks and removals move users between. Files stay only in AttachedFiles until
 * the task exists, and every outcome is reported through the snackbar queue.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Commands;
using BrameLor.Application.Tasks.Common;
using BrameLor.Application.Users.Common;
using BrameLor.Wpf.Models;
using BrameLor.Wpf.Services;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;

namespace BrameLor.Wpf.ViewModels.Tasks
{
    public class AddTaskViewModel : ViewModelBase
    {
        private readonly ITaskService _taskService;
        private readonly ILookupService _lookupService;
        private readonly IProjectService _projectService;
        private readonly ISnackbarMessageQueue _snackbarMessageQueue;
        /// <summary>
        /// Produces a new attach-file view model each time a file is attached, so no dialog state
        /// carries over between attachments.
        /// </summary>
        private readonly Func<AttachFileToTaskViewModel> _attachFileViewModelFactory;
        private readonly ICurrentUserService _currentUserService;
        private readonly IProjectMemberService _projectMemberService;
        private readonly ITaskUpdateNotifier _taskUpdateNotifier;

        /// <summary>
        /// Names the DialogHost that Cancel and a successful save close. InitializeAsync(string)
        /// replaces it; InitializeAsync(Guid) resets it to this default.
        /// </summary>
        private string _dialogHostIdentifier = "ProjectDetailDialogHost";
        private Guid _projectId = Guid.Empty;
        /// <summary>
        /// Chooses between the two modes. When true, the task goes to _projectId and no project
        /// picker is shown. When false, SelectedProject supplies the project and is required before
        /// saving or attaching. Until an InitializeAsync overload runs, the view model acts as in
        /// project context with an empty project id.
        /// </summary>
        private bool _isInProjectContext = true;

        private bool _isSaving;
        private TaskStatusDto? _selectedStatus;
        private PriorityDto? _selectedPriority;
        private ProjectModel? _selectedProject;
        private DateTime? _selectedDueDate;
        private UserDto? _assigneePick;
        private UserDto? _auditorPick;

        // Переменная для хранения прикрепленных файлов
        private ObservableCollection<FileAttachmentInfo> _attachedFiles = new();

        public ObservableCollection<TaskStatusDto> Statuses { get; } = [];
        public ObservableCollection<PriorityDto> Priorities { get; } = [];
        public ObservableCollection<ProjectModel> Projects { get; } = [];
        /// <summary>
        /// Every active user from the lookup, sorted by FullName. Unlike AvailableAuditors, it
        /// includes the current user.
        /// </summary>
        public ObservableCollection<UserDto> Users { get; } = [];
        public ObservableCollection<UserDto> SelectedAssignees { get; } = [];
        /// <summary>
        /// Candidate assignees. They are the members of the chosen project, not all users, and
        /// users move out of this list into SelectedAssignees when picked.
        /// </summary>
        public ObservableCollection<UserDto> AvailableAssignees { get; } = [];
        public ObservableCollection<UserDto> SelectedAuditors { get; } = [];
        /// <summary>
        /// Candidate auditors. They are all active users except the current one, and they move to
        /// SelectedAuditors when picked.
        /// </summary>
        public ObservableCollection<UserDto> AvailableAuditors { get; } = [];

        private string _title = "";
        public string Title
        {
            get => _title;
            set
            {
                // Only a real change re-evaluates CreateTaskCommand, which is what enables the
                // save button once the title is no longer blank.
                if (SetProperty(ref _title, value))
                    ((AsyncRelayCommand)CreateTaskCommand).RaiseCanExecuteChanged();
            }
        }

        private string _description = "";
        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        public bool IsSaving
        {
            get => _isSaving;
            private set => SetProperty(ref _isSaving, value);
        }

        public TaskStatusDto? SelectedStatus
        {
            get => _selectedStatus;
            set => SetProperty(ref _selectedStatus, value);
        }

        public PriorityDto? SelectedPriority
        {
            get => _selectedPriority;
            set => SetProperty(ref _selectedPriority, value);
        }

        public ProjectModel? SelectedProject
        {
            get => _selectedProject;
            set
            {
                if (SetProperty(ref _selectedProject, value))
                {
                    // In project context the member list comes from InitializeAsync(Guid), so only
                    // the picker mode reloads here. The returned task is discarded, so the setter
                    // does not wait for the reload, and any assignees already picked are cleared
                    // by it.
                    if (!_isInProjectContext && value != null)
                    {
                        // При выборе проекта перезагружаем исполнителей для этого проекта
                        _ = ReloadAssigneesForProjectAsync(value.Id);
                    }
                }
            }
        }

        public DateTime? SelectedDueDate
        {
            get => _selectedDueDate;
            set => SetProperty(ref _selectedDueDate, value);
        }

        public UserDto? AssigneePick
        {
            get => _assigneePick;
            set
            {
                // Acts as a one-shot selector: a non-null pick is moved into SelectedAssignees at
                // once, and AddAssignee then resets the pick to null.
                if (SetProperty(ref _assigneePick, value) && value is not null)
                    AddAssignee(value);
            }
        }

        public UserDto? AuditorPick
        {
            get => _auditorPick;
            set
            {
                if (SetProperty(ref _auditorPick, value) && value is not null)
                    AddAuditor(value);
            }
        }

        /// <summary>
        /// Computed from a plain field, so it raises no notification by itself; both
        /// InitializeAsync overloads raise it explicitly after switching mode.
        /// </summary>
        public bool IsProjectSelectionVisible => !_isInProjectContext;

        public ICommand CreateTaskCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand LoadLookupsCommand { get; }
        public ICommand LoadProjectsCommand { get; }
        public ICommand AttachFileCommand { get; }
        public ICommand RemoveFileCommand { get; }
        public ICommand RemoveAuditorCommand { get; }
        public ICommand RemoveAssigneeCommand { get; }

        // Свойство для прикрепленных файлов
        public ObservableCollection<FileAttachmentInfo> AttachedFiles
        {
            // Replacing the whole collection raises HasAttachedFiles here. Adding or removing
            // items in place does not, so AttachFileAsync and RemoveFile raise it themselves.
            get => _attachedFiles;
            set
            {
                if (SetProperty(ref _attachedFiles, value))
                {
                    OnPropertyChanged(nameof(HasAttachedFiles));
                }
            }
        }

        /// <summary>
        /// Derived from the current collection on every read; bindings refresh it only when
        /// HasAttachedFiles is raised by name.
        /// </summary>
        public bool HasAttachedFiles => AttachedFiles.Count > 0;

        public AddTaskViewModel(
            ITaskService taskService,
            ILookupService lookupService,
            IProjectService projectService,
            ISnackbarMessageQueue snackbarMessageQueue,
            Func<AttachFileToTaskViewModel> attachFileViewModelFactory,
            ICurrentUserService currentUserService,
            IProjectMemberService projectMemberService,
            ITaskUpdateNotifier taskUpdateNotifier)
        {
            _taskService = taskService;
            _lookupService = lookupService;
            _projectService = projectService;
            _snackbarMessageQueue = snackbarMessageQueue;
            _attachFileViewModelFactory = attachFileViewModelFactory;
            _currentUserService = currentUserService;
            _projectMemberService = projectMemberService;
            _taskUpdateNotifier = taskUpdateNotifier;

            // Create and attach have can-execute checks. The remove commands cast their parameter
            // with as, so a parameter of the wrong type arrives as null and the remove methods
            // ignore it.
            CreateTaskCommand = new AsyncRelayCommand(CreateTaskAsync, CanCreateTask);
            CancelCommand = new RelayCommand(_ => Cancel());
            LoadLookupsCommand = new AsyncRelayCommand(LoadLookupsAsync);
            LoadProjectsCommand = new AsyncRelayCommand(LoadProjectsAsync);
            AttachFileCommand = new AsyncRelayCommand(AttachFileAsync, CanAttachFile);
            RemoveFileCommand = new RelayCommand(file => RemoveFile(file as FileAttachmentInfo));
            RemoveAuditorCommand = new RelayCommand(user => RemoveAuditor(user as UserDto));
            RemoveAssigneeCommand = new RelayCommand(user => RemoveAssignee(user as UserDto));
        }

        private void AddAssignee(UserDto user)
        {
            // Duplicates are detected by Id, not by reference. A repeated pick changes nothing
            // except clearing the selector.
            if (SelectedAssignees.Any(u => u.Id == user.Id))
            {
                // The backing field is cleared directly instead of through AssigneePick, so the
                // setter does not run again and pass null back in. The explicit notification then
                // empties the bound selector.
                _assigneePick = null;
                OnPropertyChanged(nameof(AssigneePick));
                return;
            }

            SelectedAssignees.Add(user);
            // Removal from the candidates is by reference, which matches because the picked object
            // came from AvailableAssignees.
            AvailableAssignees.Remove(user);

            _assigneePick = null;
            OnPropertyChanged(nameof(AssigneePick));
        }

        private void RemoveAssignee(UserDto? user)
        {
            if (user is null) return;

            SelectedAssignees.Remove(user);
            // The Id check stops a second copy from appearing if the same user is already among
            // the candidates. Otherwise the user goes back in name order rather than at the end.
            if (!AvailableAssignees.Any(u => u.Id == user.Id))
                InsertUserSorted(AvailableAssignees, user);
        }

        private void AddAuditor(UserDto user)
        {
            // Same rules as AddAssignee: duplicate Ids are ignored, and the pick is always reset
            // without re-entering the AuditorPick setter.
            if (SelectedAuditors.Any(u => u.Id == user.Id))
            {
                _auditorPick = null;
                OnPropertyChanged(nameof(AuditorPick));
                return;
            }

            SelectedAuditors.Add(user);
            AvailableAuditors.Remove(user);

            _auditorPick = null;
            OnPropertyChanged(nameof(AuditorPick));
        }

        private void RemoveAuditor(UserDto? user)
        {
            if (user is null) return;

            SelectedAuditors.Remove(user);
            // Mirrors RemoveAssignee: the user returns to AvailableAuditors in name order unless a
            // user with the same Id is already there.
            if (!AvailableAuditors.Any(u => u.Id == user.Id))
                InsertUserSorted(AvailableAuditors, user);
        }

        /// <summary>
        /// Linear insertion into a list assumed to be sorted by FullName, compared
        /// case-insensitively with the current culture. Example: for Anna, Boris, Dmitry and a new
        /// Clara, i moves past Anna and Boris and stops at Dmitry, so Clara is inserted at index 2.
        /// An equal name stops the scan, so the new user goes before the existing one. An empty
        /// list gives index 0.
        /// </summary>
        private static void InsertUserSorted(ObservableCollection<UserDto> target, UserDto user)
        {
            int i = 0;
            while (i < target.Count &&
                   string.Compare(target[i].FullName, user.FullName, StringComparison.CurrentCultureIgnoreCase) < 0)
                i++;
            target.Insert(i, user);
        }

        public async Task InitializeAsync(Guid projectId)
        {
            _projectId = projectId;
            _isInProjectContext = true;
            _dialogHostIdentifier = "ProjectDetailDialogHost";
            OnPropertyChanged(nameof(IsProjectSelectionVisible));

            // Order matters. LoadLookupsAsync clears AvailableAssignees and SelectedAssignees, so
            // loading the project members first would have them wiped right afterwards.
            await LoadLookupsAsync();
            await ReloadAssigneesForProjectAsync(projectId);
        }

        public async Task InitializeAsync(string dialogHostIdentifier)
        {
            // With no fixed project, _projectId stays empty and the project comes from
            // SelectedProject. AvailableAssignees remains empty until a project is chosen.
            _projectId = Guid.Empty;
            _isInProjectContext = false;
            _dialogHostIdentifier = dialogHostIdentifier;
            OnPropertyChanged(nameof(IsProjectSelectionVisible));

            await LoadLookupsAsync();
            await LoadProjectsAsync();
        }

        /// <summary>
        /// Load failures are reported, not thrown. Steps that finished before the failure keep
        /// their data, so statuses can be filled while priorities and users are not.
        /// </summary>
        private async Task LoadLookupsAsync()
        {
            try
            {
                var statuses = await _lookupService.GetTaskStatusesAsync(false);
                Statuses.Clear();
                foreach (var s in statuses) Statuses.Add(s);

                var priorities = await _lookupService.GetPrioritiesAsync(false);
                Priorities.Clear();
                foreach (var p in priorities) Priorities.Add(p);

                // Defaults prefer the status and priority with these exact names and otherwise
                // take the first entry. Both stay null if the service returns nothing, which keeps
                // CanCreateTask false.
                SelectedStatus = Statuses.FirstOrDefault(s => s.Name == "Новая") ?? Statuses.FirstOrDefault();
                SelectedPriority = Priorities.FirstOrDefault(p => p.Name == "Средний") ?? Priorities.FirstOrDefault();
                // The deadline defaults to the date portion of today plus seven days, so opening
                // the dialog on the 10th proposes the 17th.
                SelectedDueDate = DateTime.Today.AddDays(7);

                // Both assignee collections are cleared here too, which is why the project member
                // load has to come after this method.
                Users.Clear();
                AvailableAuditors.Clear();
                SelectedAuditors.Clear();
                AvailableAssignees.Clear();
                SelectedAssignees.Clear();

                var allUsers = await _lookupService.GetUsersAsync(true);

                var currentUserId = _currentUserService.UserId;

                // Inactive users are dropped. The current user is listed in Users but skipped for
                // AvailableAuditors, so they cannot be picked as their own auditor. A null UserId
                // skips no one.
                foreach (var user in allUsers.Where(u => u.IsActive).OrderBy(u => u.FullName))
                {
                    Users.Add(user);
                    if (currentUserId is not null && user.Id == currentUserId.Value)
                        continue;
                    AvailableAuditors.Add(user);
                }
            }
            catch (HttpRequestException httpEx)
            {
                // The specific handlers must come before catch (Exception), because
                // HttpRequestException and TaskCanceledException both derive from Exception. The
                // message is picked by HTTP status, and any other status falls back to the
                // exception text.
                var userMessage = httpEx.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => "Сессия истекла. Пожалуйста, войдите в систему заново.",
                    HttpStatusCode.InternalServerError => "Ошибка сервера при загрузке справочников.",
                    _ => $"Ошибка загрузки справочников: {httpEx.Message}"
                };
                _snackbarMessageQueue.Enqueue(new NotificationMessage(userMessage, NotificationType.Error));
            }
            catch (TaskCanceledException)
            {
                _snackbarMessageQueue.Enqueue(new NotificationMessage("Превышено время ожидания при загрузке справочников.", NotificationType.Error));
            }
            catch (Exception)
            {
                _snackbarMessageQueue.Enqueue(new NotificationMessage("Ошибка при загрузке справочников.", NotificationType.Error));
            }
        }

        /// <summary>
        /// Save needs a non-blank title, a status, a priority and, outside project context, a
        /// selected project, and no save may already be in progress. Assignees are not checked
        /// here; CreateTaskAsync checks them and shows a message.
        /// </summary>
        private bool CanCreateTask()
        {
            // Проверяем основные поля
            var hasTitle = !string.IsNullOrWhiteSpace(Title);
            var hasStatus = SelectedStatus != null;
            var hasPriority = SelectedPriority != null;
            var isValid = hasTitle && hasStatus && hasPriority;

            // Если не в контексте проекта, проверяем выбор проекта
            if (!_isInProjectContext)
            {
                isValid = isValid && SelectedProject != null;
            }

            return isValid && !IsSaving;
        }

        /// <summary>
        /// There is no try/catch here. Errors go to the awaiting caller, InitializeAsync(Guid), or
        /// are left on the discarded task when the SelectedProject setter starts the reload.
        /// </summary>
        private async Task ReloadAssigneesForProjectAsync(Guid projectId)
        {
            AvailableAssignees.Clear();
            SelectedAssignees.Clear();

            var members = await _projectMemberService.GetMembersAsync(projectId);
            // Members are turned into UserDto objects so they share the collections and the remove
            // logic with the user lookup. A null email becomes empty, and every member counts as
            // active.
            var dtos = members.Select(m => new UserDto
            {
                Id = m.UserId,
                FullName = m.FullName,
                Email = m.Email ?? string.Empty,
                IsActive = true
            });

            foreach (var user in dtos.OrderBy(u => u.FullName).ToList())
                AvailableAssignees.Add(user);
        }

        private async Task CreateTaskAsync()
        {
            // Checked again because the command can run without consulting CanExecute.
            if (!CanCreateTask()) return;

            // Валидация - хотя бы один исполнитель обязателен
            if (SelectedAssignees.Count == 0)
            {
                _snackbarMessageQueue.Enqueue(new NotificationMessage(
                    "Укажите хотя бы одного исполнителя задачи.", NotificationType.Information));
                return;
            }

            // Setting IsSaving and then re-raising CanExecute disables the save button for the
            // whole request. The finally block undoes both on every exit path.
            IsSaving = true;
            ((AsyncRelayCommand)CreateTaskCommand).RaiseCanExecuteChanged();

            try
            {
                var projectIdForTask = _isInProjectContext ? _projectId : SelectedProject!.Id;

                // Only the calendar date is kept, and it is labelled UTC without shifting the
                // clock: a local pick of 15:30 on some day is sent as midnight of that day, marked
                // UTC.
                DateTime? nextDueDate = SelectedDueDate is { } dueDate
                    ? DateTime.SpecifyKind(dueDate.Date, DateTimeKind.Utc)
                    : null;

                var assigneeIds = SelectedAssignees.Select(u => u.Id).ToArray();
                // No auditors are sent as null rather than as an empty array. Assignees always go
                // as an array, and the single AssigneeId is left null.
                var auditorIds = SelectedAuditors.Count > 0
                    ? SelectedAuditors.Select(u => u.Id).ToArray()
                    : null;

                var command = new CreateTaskCommand(
                    ProjectId: projectIdForTask,
                    Title: Title,
                    Description: Description,
                    StatusId: SelectedStatus!.Id,
                    PriorityId: SelectedPriority!.Id,
                    DeadlineAt: nextDueDate,
                    AssigneeId: null,
                    AssigneeIds: assigneeIds,
                    AuditorIds: auditorIds);

                var createdTask = await _taskService.CreateTaskAsync(command);

                // Returning here still runs the finally block, so the button is re-enabled, but
                // the dialog stays open.
                if (createdTask is null)
                {
                    _snackbarMessageQueue.Enqueue(new NotificationMessage(
                        "Сервер не вернул созданную задачу.", NotificationType.Error));
                    return;
                }

                // Compared as sets, so order and duplicates don't matter, and a null list from the
                // server counts as empty. Example: sending A and B and getting back only A raises
                // the mismatch notice, but the flow continues.
                var sentAssignees = assigneeIds.ToHashSet();
                var serverAssignees = (createdTask.AssigneeIds ?? []).ToHashSet();

                if (!sentAssignees.SetEquals(serverAssignees))
                {
                    _snackbarMessageQueue.Enqueue(new NotificationMessage(
                        "Задача создана, но список исполнителей на сервере не совпал с выбранным. Обновите список задач.",
                        NotificationType.Information));
                }

                // Listeners hear about the task before any file is attached, so a listener reading
                // the task at this point may see it without its attachments.
                _taskUpdateNotifier.NotifyTaskCreated(createdTask);

                var failedAttachments = 0;
                if (createdTask != null && AttachedFiles.Count > 0)
                {
                    // Files are attached one at a time after the task exists. A false result or an
                    // exception counts as one failure and moves on to the next file, so exceptions
                    // here never reach the outer handlers.
                    foreach (var attachedFile in AttachedFiles)
                    {
                        try
                        {
                            if (!await _taskService.AttachFileToTaskAsync(
                                createdTask.Id,
                                attachedFile.FileId,
                                attachedFile.AttachmentType,
                                attachedFile.Description,
                                attachedFile.IsRequired
                            ))
                            {
                                failedAttachments++;
                            }
                        }
                        catch (Exception)
                        {
                            // Ошибки прикрепления файлов не прерывают создание задачи
                            failedAttachments++;
                        }
                    }
                }

                var projectName = _isInProjectContext ? "указанного проекта" : SelectedProject!.Name;
                // Example: with three recorded files and one failure, the success message mentions
                // two files and a separate error reports one failure. If every file failed, the
                // count is zero and the shorter success message is used.
                var attachedCount = AttachedFiles.Count - failedAttachments;
                var successMessage = attachedCount > 0
                    ? $"Задача '{Title}' для проекта '{projectName}' успешно создана с {attachedCount} прикрепленными файлами."
                    : $"Задача '{Title}' для проекта '{projectName}' успешно создана.";

                if (failedAttachments > 0)
                {
                    _snackbarMessageQueue.Enqueue(new NotificationMessage(
                        $"Не удалось прикрепить файлов к задаче: {failedAttachments}.", NotificationType.Error));
                }

                _snackbarMessageQueue.Enqueue(new NotificationMessage(successMessage, NotificationType.Success));
                // Closing with true tells the dialog's opener that a task was created. On any
                // caught exception the dialog stays open with the user's input intact.
                DialogHost.Close(_dialogHostIdentifier, true);
            }
            catch (HttpRequestException httpEx)
            {
                // Maps HTTP statuses from the create request to user messages. Other statuses fall
                // back to the exception text.
                var userMessage = httpEx.StatusCode switch
                {
                    HttpStatusCode.BadRequest => "Неверные данные для создания задачи. Проверьте введенную информацию.",
                    HttpStatusCode.NotFound => "Проект не найден. Возможно, он был удален.",
                    HttpStatusCode.Unauthorized => "Сессия истекла. Пожалуйста, войдите в систему заново.",
                    HttpStatusCode.Forbidden => "У вас нет прав для создания задач в этом проекте.",
                    HttpStatusCode.InternalServerError => "Ошибка сервера. Попробуйте позже.",
                    _ => $"Ошибка сети: {httpEx.Message}"
                };
                _snackbarMessageQueue.Enqueue(new NotificationMessage(userMessage, NotificationType.Error));
            }
            catch (TaskCanceledException)
            {
                _snackbarMessageQueue.Enqueue(new NotificationMessage(
                    "Превышено время ожидания ответа от сервера. Проверьте подключение к интернету.", NotificationType.Error));
            }
            catch (Exception)
            {
                _snackbarMessageQueue.Enqueue(new NotificationMessage(
                    "Произошла непредвиденная ошибка при создании задачи.", NotificationType.Error));
            }
            finally
            {
                IsSaving = false;
                ((AsyncRelayCommand)CreateTaskCommand).RaiseCanExecuteChanged();
            }
        }

        private async Task LoadProjectsAsync()
        {
            // The project list only feeds the picker, so in project context nothing is loaded.
            if (_isInProjectContext)
                return;

            try
            {
                var projects = await _projectService.GetProjectsAsync();
                // Clearing happens after the request succeeds, so a failed request leaves the
                // earlier list in place. A null result leaves the list empty, and projects are
                // shown sorted by Name.
                Projects.Clear();
                if (projects != null)
                {
                    foreach (var project in projects.OrderBy(p => p.Name))
                    {
                        Projects.Add(project);
                    }
                }
            }
            catch (HttpRequestException httpEx)
            {
                var userMessage = httpEx.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => "Сессия истекла. Пожалуйста, войдите в систему заново.",
                    HttpStatusCode.InternalServerError => "Ошибка сервера при загрузке проектов.",
                    _ => $"Ошибка загрузки проектов: {httpEx.Message}"
                };
                _snackbarMessageQueue.Enqueue(new NotificationMessage(userMessage, NotificationType.Error));
            }
            catch (TaskCanceledException)
            {
                _snackbarMessageQueue.Enqueue(new NotificationMessage("Превышено время ожидания при загрузке проектов.", NotificationType.Error));
            }
            catch (Exception)
            {
                _snackbarMessageQueue.Enqueue(new NotificationMessage("Ошибка при загрузке проектов.", NotificationType.Error));
            }
        }

        private void Cancel()
        {
            // Closing with false reports that nothing was created; recorded files and picks are
            // simply dropped with the dialog.
            DialogHost.Close(_dialogHostIdentifier, false);
        }

        private bool CanAttachFile()
        {
            // Attaching needs a known project, because the file picker is initialized with the
            // project id.
            return _isInProjectContext || SelectedProject != null;
        }

        private async Task AttachFileAsync()
        {
            if (!CanAttachFile()) return;

            try
            {
                var projectIdForFile = _isInProjectContext ? _projectId : SelectedProject!.Id;

                // The file id passed in is empty because no file exists yet; the child dialog
                // supplies the chosen file.
                var emptyFileId = Guid.Empty;

                // Создаем ViewModel для прикрепления файла
                var attachVm = _attachFileViewModelFactory();
                await attachVm.InitializeAsync(emptyFileId, projectIdForFile);

                // Пробуем разные варианты DialogHost Identifier
                string[] possibleIdentifiers = { "AddTaskDialogHost", "TasksDialogHost", "ProjectDetailDialogHost", "RootDialog" };

                // Each host name is tried in order, and the first Show that does not throw ends
                // the loop. A host that throws is skipped silently, so if all of them throw, no
                // dialog appears and the result check below runs on the untouched view model.
                foreach (var identifier in possibleIdentifiers)
                {
                    try
                    {
                        await DialogHost.Show(attachVm, identifier);
                        break;
                    }
                    catch (Exception)
                    {
                        // Не удалось использовать этот идентификатор, пробуем следующий
                    }
                }

                // Проверяем результат работы диалога
                if (attachVm.SelectedFile?.Id != null)
                {
                    var attachedFile = new FileAttachmentInfo
                    {
                        FileId = attachVm.SelectedFile.Id.Value,
                        Name = attachVm.SelectedFile.Name,
                        Path = attachVm.SelectedFile.Path,
                        AttachmentType = attachVm.AttachmentType,
                        Description = attachVm.Description,
                        IsRequired = attachVm.IsRequired
                    };

                    // The file is only recorded here; CreateTaskAsync attaches it after the task
                    // is created. There is no duplicate check, so choosing the same file twice
                    // gives two entries that are attached separately.
                    AttachedFiles.Add(attachedFile);
                    OnPropertyChanged(nameof(HasAttachedFiles));

                    _snackbarMessageQueue.Enqueue(new NotificationMessage(
                        $"Файл '{attachedFile.Name}' добавлен для прикрепления.",
                        NotificationType.Information));
                }
            }
            catch (Exception)
            {
                _snackbarMessageQueue.Enqueue(new NotificationMessage(
                    "Не удалось открыть диалог прикрепления файлов.",
                    NotificationType.Error));
            }
        }

        private void RemoveFile(FileAttachmentInfo? file)
        {
            if (file == null) return;

            // Removal is by reference, so only the exact entry shown in the list is removed.
            AttachedFiles.Remove(file);
            OnPropertyChanged(nameof(HasAttachedFiles));
        }
    }

    /// <summary>
    /// Информация о файле для прикрепления к задаче
    /// </summary>
    public class FileAttachmentInfo
    {
        public Guid FileId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        /// <summary>
        /// Passed unchanged to AttachFileToTaskAsync together with Description and IsRequired;
        /// entries built from the attach dialog overwrite this default with the dialog's
        /// AttachmentType.
        /// </summary>
        public string AttachmentType { get; set; } = "Attachment";
        public string? Description { get; set; }
        public bool IsRequired { get; set; }
    }
}
