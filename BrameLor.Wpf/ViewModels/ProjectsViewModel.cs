/*
 * Backs the projects page by loading the user's projects and their timeline entries into two
 * parallel bound lists, Projects and ProjectListItems. It keeps both lists in step with add and
 * delete events from the project update notifier and with SignalR membership events. It lets the
 * user edit, archive, open, or view the tasks of a selected project; selecting a project copies it
 * into EditingProject, and the update and delete commands share the IsLoading busy flag. A second
 * path fetches the dashboard activity stream, turns each entry's plain or JSON description into a
 * readable Russian line with optional cards, and groups the results per project and per user.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using BrameLor;
using BrameLor.Application.Dashboard.Common;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Services.SignalR;
using BrameLor.Wpf.ViewModels.Projects;
using MaterialDesignThemes.Wpf;
using System.Windows.Threading;
using ModernProjectService = BrameLor.Wpf.Services.IProjectService;
namespace BrameLor.Wpf.ViewModels
{
    /// <summary>
    /// Collection changes made from event handlers and after awaits go through the injected UI
    /// dispatcher. Each add or removal of a project is also mirrored into the project snapshot
    /// cache.
    /// </summary>
    public class ProjectsViewModel : ViewModelBase
    {
        /// <summary>
        /// Aliased interface from the Wpf services namespace; it supplies the project list and
        /// timeline, and performs updates and deletes.
        /// </summary>
        private readonly ModernProjectService _projectService;
        /// <summary>
        /// Shared cache of project snapshots. It serves the project list, and it supplies names and
        /// descriptions when a project is not in the local list.
        /// </summary>
        private readonly IProjectSnapshotCache _projectSnapshotCache;
        public ProjectOverviewViewModel OverviewViewModel { get; }
        public ProjectTimelineViewModel TimelineViewModel { get; }
        /// <summary>
        /// Row models for the list view, kept in the same order as Projects. Each row pairs a
        /// project with its timeline entry, or with null when none was returned.
        /// </summary>
        public ObservableCollection<ProjectListItemModel> ProjectListItems { get; } = new();
        public ObservableCollection<ProjectActivityGroupModel> ProjectActivityGroups { get; } = new();
        public ObservableCollection<ActiveUserModel> ActiveUsers { get; } = new();
        private readonly INavigationService _navigationService;
        private readonly IDialogService _dialogService;
        private readonly IProjectUpdateNotifier _projectUpdateNotifier;
        private readonly Func<AddProjectViewModel> _addProjectViewModelFactory;
        private readonly IUiDispatcher _uiDispatcher;
        /// <summary>
        /// Assigned once in the constructor and then only cleared and refilled, so bindings keep
        /// the same collection instance.
        /// </summary>
        private ObservableCollection<ProjectModel> _projects;
        private ProjectModel? _selectedProject;
        /// <summary>
        /// Detached copy of the selected project that the edit form binds to. Typing in the form
        /// does not touch the listed instance until an update succeeds.
        /// </summary>
        private ProjectModel? _editingProject;
        /// <summary>
        /// Set when a load is requested while IsLoading is true. It is read and cleared only in
        /// LoadProjectsAsync's finally block, which then starts one more load. It is volatile
        /// because SignalR callbacks can set it from other threads.
        /// </summary>
        private volatile bool _pendingReload;
        private bool _isActivityLoading;
        private readonly IMainDashboardService _dashboardService;
        private int _selectedTabIndex;
        public ObservableCollection<ProjectModel> Projects
        {
            get => _projects;
            set => SetProperty(ref _projects, value);
        }
        public bool IsActivityLoading
        {
            get => _isActivityLoading;
            set => SetProperty(ref _isActivityLoading, value);
        }
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set => SetProperty(ref _selectedTabIndex, value);
        }
        private string _errorMessage = "";
        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        /// <summary>
        /// Setting the selection also rebuilds EditingProject and re-evaluates the delete, update
        /// and view-tasks commands. Setting it to null is how edit mode is left.
        /// </summary>
        public ProjectModel? SelectedProject
        {
            get => _selectedProject;
            set
            {
                // Assigns first, so the copy below is built from the new value.
                SetProperty(ref _selectedProject, value);

                // Only Id, Name, Description, CreatedAt and ManagerId are copied. Any other
                // ProjectModel members on the copy keep their defaults.
                if (_selectedProject is not null)
                {
                    // Создаем копию для редактирования
                    EditingProject = new ProjectModel
                    {
                        Id = _selectedProject.Id,
                        Name = _selectedProject.Name,
                        Description = _selectedProject.Description,
                        CreatedAt = _selectedProject.CreatedAt,
                        ManagerId = _selectedProject.ManagerId
                    };
                }
                else
                {
                    // A null selection clears the form, so CanUpdateProject turns false.
                    EditingProject = null;
                }

                (DeleteProjectCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                (UpdateProjectCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                (ViewTasksCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        public ProjectModel? EditingProject
        {
            get => _editingProject;
            set => SetProperty(ref _editingProject, value);
        }

        public ICommand LoadProjectsCommand { get; }
        public ICommand ShowAddProjectDialogCommand { get; }
        public ICommand DeleteProjectCommand { get; }
        public ICommand UpdateProjectCommand { get; }
        public ICommand CancelEditCommand { get; }
        public ICommand ViewTasksCommand { get; }
        public ICommand OpenProjectFilesCommand { get; }
        public ICommand OpenProjectChatCommand { get; }
        public ICommand OpenProjectSummaryCommand { get; }

        public ICommand OpenTaskFromActivityCommand { get; }
        public ICommand OpenProjectFilesFromActivityCommand { get; }


        /// <summary>
        /// Wires the commands and event subscriptions, then starts both loads without awaiting
        /// either. The list load runs through the command, and the activity task handles its own
        /// errors.
        /// </summary>
        public ProjectsViewModel(
            ModernProjectService projectService,
            INavigationService navigationService,
            IDialogService dialogService,
            IMainDashboardService dashboardService,
            ProjectOverviewViewModel overviewViewModel,
            ProjectTimelineViewModel timelineViewModel,
            Func<AddProjectViewModel> addProjectViewModelFactory,
            IProjectUpdateNotifier projectUpdateNotifier,
            IUiDispatcher uiDispatcher,
            SignalRService signalRService,
            IProjectSnapshotCache projectSnapshotCache)
        {
            _projectService = projectService;
            _projectSnapshotCache = projectSnapshotCache;
            _navigationService = navigationService;
            _dialogService = dialogService;
            _dashboardService = dashboardService;
            _projectUpdateNotifier = projectUpdateNotifier;
            OverviewViewModel = overviewViewModel;
            TimelineViewModel = timelineViewModel;
            _addProjectViewModelFactory = addProjectViewModelFactory;
            _uiDispatcher = uiDispatcher;

            _projects = new ObservableCollection<ProjectModel>();

            LoadProjectsCommand = new AsyncRelayCommand(LoadProjectsAsync);
            ShowAddProjectDialogCommand = new AsyncRelayCommand(ShowAddProjectDialogAsync);
            DeleteProjectCommand = new AsyncRelayCommand(DeleteProjectAsync, CanDeleteProject);
            UpdateProjectCommand = new AsyncRelayCommand(UpdateProjectAsync, CanUpdateProject);
            CancelEditCommand = new RelayCommand(_ => CancelEdit());
            ViewTasksCommand = new AsyncRelayCommand(ViewTasksAsync, CanViewTasks);
            // Tab indices passed to the detail page: 0 for files, 2 for chat and 3 for the summary
            // command.
            OpenProjectFilesCommand = new AsyncRelayCommand<Guid>(id => OpenProjectAsync(id, 0));
            OpenProjectChatCommand = new AsyncRelayCommand<Guid>(id => OpenProjectAsync(id, 2));
            OpenProjectSummaryCommand = new AsyncRelayCommand<Guid>(id => OpenProjectAsync(id, 3));
            OpenTaskFromActivityCommand = new RelayCommand<ProjectActivityItemViewModel?>(OpenTaskFromActivity);
            OpenProjectFilesFromActivityCommand = new RelayCommand<Guid?>(OpenProjectFilesFromActivity);

            // The notifier may raise these events off the UI thread; both handlers marshal through
            // the dispatcher before touching the collections.
            _projectUpdateNotifier.ProjectAdded += OnProjectAdded;
            _projectUpdateNotifier.ProjectDeleted += OnProjectDeleted;

            // The three event arguments are ignored, and the whole list is reloaded. If a load is
            // already running, this only sets _pendingReload.
            signalRService.OnProjectMemberAdded += (_, _, _) => LoadProjectsAsync();
            // Removes the project locally without a server round trip. The collection change is
            // dispatched to the UI thread, while the cache removal runs on the calling thread.
            signalRService.OnProjectMemberRemoved += projectId =>
            {
                uiDispatcher.Invoke(() => RemoveProjectFromCollections(projectId));
                projectSnapshotCache.RemoveProject(projectId);
            };

            // Starts the first list load as soon as the view model exists. Bindings see the empty
            // collections until it finishes.
            LoadProjectsCommand.Execute(null);
            LoadProjectsActivityAsync();
        }

        /// <summary>
        /// Opens a task named by an activity entry and does nothing when the entry or its TaskId is
        /// missing or Guid.Empty.
        /// </summary>
        private void OpenTaskFromActivity(ProjectActivityItemViewModel? activityItem)
        {
            // The pattern binds taskId only when TaskId has a value, so a null entry and a null id
            // both return here.
            if (activityItem?.TaskId is not { } taskId || taskId == Guid.Empty)
            {
                return;
            }

            // The richer path needs a non-empty project id and a MainViewModel behind the main
            // window. Otherwise it falls back to the plain task-detail navigation at the end.
            if (activityItem.ProjectId is { } projectId && projectId != Guid.Empty &&
                System.Windows.Application.Current.MainWindow?.DataContext is MainViewModel mainVm)
            {
                var projectName = activityItem.ProjectName;
                var projectDescription = string.Empty;

                // The entry's own project name wins. The snapshot fills in the name only when the
                // entry's name is blank, and it always supplies the description, with an empty
                // string for null.
                if (_projectSnapshotCache.TryGetProject(projectId, out var snapshot))
                {
                    if (string.IsNullOrWhiteSpace(projectName))
                        projectName = snapshot.Name;
                    projectDescription = snapshot.Description ?? string.Empty;
                }

                // The returned task is discarded, so errors from that navigation are not observed
                // here.
                _ = mainVm.NavigateToProjectTasksAndShowTaskAsync(projectId, taskId, projectName, projectDescription);
                return;
            }

            _navigationService.NavigateToTaskDetail(taskId);
        }


        /// <summary>
        /// Used by activity rows to jump to the project's files tab. A null or empty id is ignored.
        /// </summary>
        private void OpenProjectFilesFromActivity(Guid? projectId)
        {
            if (projectId is not { } id || id == Guid.Empty)
            {
                return;
            }
            _ = OpenProjectAsync(id, tabIndex: 0);
        }

        /// <summary>
        /// Shows the add dialog on the host named "RootDialog" with a fresh factory-built view
        /// model. The new project appears here through OnProjectAdded, not through the dialog
        /// result.
        /// </summary>
        private async Task ShowAddProjectDialogAsync()
        {
            var addProjectViewModel = _addProjectViewModelFactory();
            await DialogHost.Show(addProjectViewModel, "RootDialog");
        }

        /// <summary>
        /// Handles a project created elsewhere in the app.
        /// </summary>
        private void OnProjectAdded(ProjectModel newProject)
        {
            _uiDispatcher.Invoke(() =>
            {
                // The id check keeps a project from being listed twice when the event arrives
                // after a reload already picked it up.
                if (Projects.All(p => p.Id != newProject.Id))
                {
                    // Inserted at the top to match the newest-first order that LoadProjectsAsync
                    // uses. The row gets no timeline entry until the next full reload.
                    Projects.Insert(0, newProject);
                    ProjectListItems.Insert(0, new ProjectListItemModel(newProject, null));
                }
            });
            // Runs on the raising thread, after the dispatched insert has finished.
            _projectSnapshotCache.UpsertProject(newProject);
        }

        private void OnProjectDeleted(Guid projectId)
        {
            _uiDispatcher.Invoke(() => RemoveProjectFromCollections(projectId));
            _projectSnapshotCache.RemoveProject(projectId);
        }

        /// <summary>
        /// Removes the project from both lists by id, each independently. An id found in neither
        /// list is a no-op.
        /// </summary>
        private void RemoveProjectFromCollections(Guid projectId)
        {
            var itemToRemove = Projects.FirstOrDefault(p => p.Id == projectId);
            if (itemToRemove != null)
            {
                Projects.Remove(itemToRemove);
            }

            var listItemToRemove = ProjectListItems.FirstOrDefault(i => i.Project.Id == projectId);
            if (listItemToRemove != null)
            {
                ProjectListItems.Remove(listItemToRemove);
            }
        }
        private void CancelEdit()
        {
            SelectedProject = null;
        }
        /// <summary>
        /// Saves the name and description from EditingProject, and on success copies them into the
        /// listed instance.
        /// </summary>
        private async Task UpdateProjectAsync()
        {
            // The guard repeats the command's CanExecute check for callers that invoke the method
            // directly. It also narrows EditingProject to non-null for the code below.
            if (!CanUpdateProject() || EditingProject == null) return;

            // Raising IsLoading also disables delete and update through their CanExecute checks.
            // It makes a concurrent LoadProjectsAsync defer itself through _pendingReload.
            IsLoading = true;
            ErrorMessage = string.Empty;
            try
            {
                // Only Name and Description are sent, so the other copied fields cannot be changed
                // through this form.
                var updateRequest = new UpdateProjectRequest(EditingProject.Name, EditingProject.Description);
                var success =
                    await _projectService.UpdateProjectAsync(EditingProject.Id, updateRequest);

                if (success)
                {
                    // If the project is no longer listed, for example after a concurrent removal,
                    // nothing is copied back or notified. Edit mode is still left.
                    var projectToUpdate = Projects.FirstOrDefault(p => p.Id == EditingProject.Id);
                    if (projectToUpdate != null)
                    {
                        projectToUpdate.Name = EditingProject.Name;
                        projectToUpdate.Description = EditingProject.Description;
                        // As the edit dialog does: the sidebar and the snapshot cache take the new name too.
                        _projectUpdateNotifier.NotifyProjectUpdated(projectToUpdate);
                    }
                    // Clearing the selection drops the edit copy and ends edit mode.
                    SelectedProject = null; // Возврат из режима редактирования
                }
                else
                {
                    // A false result keeps the selection and the edit copy, so the user can retry.
                    ErrorMessage = "Не удалось обновить проект.";
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Произошла критическая ошибка при обновлении проекта: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Blocks saving an empty or whitespace name and blocks any save while another operation is
        /// running.
        /// </summary>
        private bool CanUpdateProject()
        {
            return EditingProject is not null && !string.IsNullOrWhiteSpace(EditingProject.Name) && !IsLoading;
        }

        /// <summary>
        /// Reloads the project list and timeline and rebuilds both bound collections in one
        /// dispatched step.
        /// </summary>
        private async Task LoadProjectsAsync()
        {
            // A request that arrives during a load or any other IsLoading operation is remembered,
            // not dropped. At most one extra load follows, however many requests arrived.
            if (IsLoading)
            {
                _pendingReload = true;
                return;
            }

            IsLoading = true;
            ErrorMessage = string.Empty;
            try
            {
                // The projects come through the snapshot cache, which may answer without calling
                // the service. The timeline is always fetched, and both requests run concurrently.
                var projectsTask = _projectSnapshotCache.GetOrLoadProjectsAsync(() => _projectService.GetProjectsAsync());
                var timelineTask = _projectService.GetProjectsTimelineAsync();
                // If either task faults, WhenAll rethrows, and the catch below sets the error
                // message. The existing collections stay as they were.
                await Task.WhenAll(projectsTask, timelineTask);

                // Result is read only after WhenAll, so it does not block here.
                var projectSnapshots = projectsTask.Result;
                var timelineItems = timelineTask.Result;
                // A null timeline is tolerated, but a null project list is treated as a connection
                // failure.
                if (projectSnapshots != null)
                {
                    // Models are built from snapshots without ManagerId, so ManagerId on listed
                    // projects stays at its default.
                    var projects = projectSnapshots
                        .Select(s => new ProjectModel
                        {
                            Id = s.Id,
                            Name = s.Name,
                            Description = s.Description,
                            CreatedAt = s.CreatedAt
                        })
                        .ToList();

                    // Keyed by ProjectId. Two timeline entries for the same project make
                    // ToDictionary throw, which ends in the catch with the error message set.
                    var timelineMap = timelineItems?
                        .ToDictionary(t => t.ProjectId, t => t)
                        ?? new Dictionary<Guid, ProjectTimelineItemModel>();

                    // Clear and refill happen in one dispatcher call, so the UI never sees a
                    // half-built list.
                    _uiDispatcher.Invoke(() =>
                    {
                        Projects.Clear();
                        ProjectListItems.Clear();
                        // Newest CreatedAt first; OnProjectAdded inserts at index 0 to keep this
                        // order.
                        foreach (var project in projects.OrderByDescending(p => p.CreatedAt))
                        {
                            Projects.Add(project);
                            // A project without a timeline entry gets a null timeline in its row.
                            timelineMap.TryGetValue(project.Id, out var timeline);
                            ProjectListItems.Add(new ProjectListItemModel(project, timeline));
                        }
                    });
                }
                else
                {
                    ErrorMessage = "Не удалось загрузить проекты. Проверьте подключение к серверу.";
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Произошла критическая ошибка при загрузке проектов: {ex.Message}";
            }
            finally
            {
                IsLoading = false;

                // Started without awaiting. It runs after IsLoading is cleared, so it does not
                // defer itself again.
                if (_pendingReload)
                {
                    _pendingReload = false;
                    _ = LoadProjectsAsync();
                }
            }
        }

        /// <summary>
        /// Navigates to the project detail page and then selects a tab on it.
        /// </summary>
        private async Task OpenProjectAsync(Guid projectId, int tabIndex)
        {
            // The name and description come from the loaded list first, then from the snapshot
            // cache. They stay null when neither has the project.
            var localProject = Projects.FirstOrDefault(p => p.Id == projectId);
            string? projectName = localProject?.Name;
            string? projectDescription = localProject?.Description;

            if (localProject == null && _projectSnapshotCache.TryGetProject(projectId, out var snapshot))
            {
                projectName = snapshot.Name;
                projectDescription = snapshot.Description;
            }

            _navigationService.NavigateToProjectDetail(projectId, projectName, projectDescription);

            // The tab is set only if the navigation left a ProjectDetailViewModel as the current
            // view model.
            if (_navigationService.CurrentViewModel is ProjectDetailViewModel detailViewModel)
            {
                detailViewModel.SelectedTabIndex = tabIndex;
            }

            // No real awaiting happens; this only gives the method the Task shape that
            // AsyncRelayCommand expects.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Builds the activity feed from up to the number of entries requested in the call below. A
        /// null response is treated as empty, which clears the feed.
        /// </summary>
        private async Task LoadProjectsActivityAsync()
        {
            IsActivityLoading = true;
            try
            {
                var serverItems = await _dashboardService.GetActivityStreamAsync(60);
                var items = serverItems?.ToList() ?? new List<ActivityStreamItemDto>();

                // Entries with a blank project name share the "Без проекта" group. Groups are
                // ordered by their newest entry, so the most recently active project comes first.
                var groups = items
                    .GroupBy(a => string.IsNullOrWhiteSpace(a.ProjectName) ? "Без проекта" : a.ProjectName!)
                    .OrderByDescending(g => g.Max(x => x.CreatedAt))
                    .Select(g =>
                    {
                        // Inside a group, entries run newest first, so the flagged last entry is
                        // the oldest one.
                        var projectItems = g
                            .OrderByDescending(x => x.CreatedAt)
                            .Select(MapActivityToUiModel)
                            .ToList();

                        // Последнее действие в проекте помечаем как "маркер" — нижнюю точку вертикальной линии ленты.
                        for (int i = 0; i < projectItems.Count; i++)
                        {
                            // The flag is set before the items reach any bound collection. This
                            // matters because the property raises no change notification.
                            projectItems[i].IsLastInProjectGroup = i == projectItems.Count - 1;
                        }

                        return new ProjectActivityGroupModel(g.Key, projectItems);
                    })
                    .ToList();

                // Пользователи, недавно совершавшие действия в проектах.
                var activeUsers = items
                    .GroupBy(a => a.UserName)
                    .Select(g => new ActiveUserModel(
                        userName: g.Key,
                        lastActivityAt: g.Max(x => x.CreatedAt)))
                    .OrderByDescending(x => x.LastActivityAt)
                    .ToList();

                // Both feeds are replaced together on the UI thread only after all grouping has
                // succeeded.
                _uiDispatcher.Invoke(() =>
                {
                    ProjectActivityGroups.Clear();
                    foreach (var group in groups)
                    {
                        ProjectActivityGroups.Add(group);
                    }

                    ActiveUsers.Clear();
                    foreach (var item in activeUsers)
                    {
                        ActiveUsers.Add(item);
                    }
                });
            }
            catch
            {
                // Ошибка запроса ленты не критична: при сетевых сбоях просто остаётся предыдущее состояние.
            }
            finally
            {
                IsActivityLoading = false;
            }
        }

        /// <summary>
        /// Needs a selection and no operation in progress.
        /// </summary>
        private bool CanDeleteProject() => SelectedProject is not null && !IsLoading;

        /// <summary>
        /// Archives the selected project after the user confirms.
        /// </summary>
        private async Task DeleteProjectAsync()
        {
            if (!CanDeleteProject())
            {
                return;
            }

            // Captured before the dialog await, so a selection change during the dialog does not
            // retarget the delete.
            var projectToDelete = SelectedProject!;
            var confirmed = await _dialogService.ShowConfirmationDialogAsync(
                $"Вы уверены, что хотите архивировать проект '{projectToDelete.Name}'? Это действие нельзя будет отменить через интерфейс.",
                "Подтверждение архивации");

            // Declining returns before IsLoading is set, so nothing is disabled or cleared.
            if (!confirmed) return;

            IsLoading = true;
            ErrorMessage = string.Empty;
            try
            {
                var success = await _projectService.DeleteProjectAsync(projectToDelete.Id);
                if (success)
                {
                    // This method removes nothing from Projects itself; removal happens in
                    // OnProjectDeleted when the notifier raises ProjectDeleted.
                    _uiDispatcher.Invoke(() =>
                    {
                        // Through the notifier, as the detail page does: the list rows, the snapshot cache and the sidebar drop it too.
                        _projectUpdateNotifier.NotifyProjectDeleted(projectToDelete.Id);
                        SelectedProject = null;
                    });
                }
                else
                {
                    ErrorMessage = "Не удалось архивировать проект.";
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Произошла критическая ошибка при удалении проекта: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Unlike delete and update, viewing tasks does not check IsLoading.
        /// </summary>
        private bool CanViewTasks() => SelectedProject is not null;

        private async Task ViewTasksAsync()
        {
            if (SelectedProject is null) return;

            // Navigates first and then initializes the page only if it became the current view
            // model. The page receives a DTO from the older Application.Projects namespace built
            // from the selection.
            _navigationService.NavigateTo<ProjectTasksViewModel>();

            if (_navigationService.CurrentViewModel is ProjectTasksViewModel tasksViewModel)
            {
                var legacyProjectDto = new BrameLor.Application.Projects.Common.ProjectDto
                {
                    Id = SelectedProject.Id,
                    Name = SelectedProject.Name,
                    Description = SelectedProject.Description,
                    CreatedAt = SelectedProject.CreatedAt
                };

                await tasksViewModel.InitializeAsync(legacyProjectDto);
            }
        }

        /// <summary>
        /// Selects a project by id and loads the list first when it is empty. If a load is already
        /// running, that call returns at once, so the lookup may miss and the selection stays
        /// unchanged.
        /// </summary>
        public async Task SelectProjectAsync(Guid projectId)
        {
            if (!Projects.Any())
            {
                await LoadProjectsAsync();
            }

            var project = Projects.FirstOrDefault(p => p.Id == projectId);
            if (project != null)
            {
                SelectedProject = project;
            }
        }

        /// <summary>
        /// Turns one stream entry into a feed row. Plain text is only normalized; a description
        /// that looks like JSON is parsed for a readable sentence, up to three cards, or a single
        /// file name and size.
        /// </summary>
        private static ProjectActivityItemViewModel MapActivityToUiModel(ActivityStreamItemDto dto)
        {
            var descriptionText = NormalizeDescription(dto.Description);
            string? fileName = null;
            string? fileSecondaryText = null;
            var cards = new List<ActivityCardItem>();

            // The check only looks at the first non-blank character. Text that starts like JSON
            // but fails to parse falls to the catch with the text built so far.
            if (LooksLikeJson(dto.Description))
            {
                try
                {
                    using var document = JsonDocument.Parse(dto.Description!);
                    var root = document.RootElement;

                    // Each value tries camelCase, then snake_case or another casing, and finally
                    // the DTO's own field.
                    var taskTitle = TryGetString(root, "taskTitle") ?? TryGetString(root, "task_title") ?? dto.TaskTitle;
                    var projectName = TryGetString(root, "projectName") ?? TryGetString(root, "project_name") ?? dto.ProjectName;
                    var rawAction = TryGetString(root, "action") ?? TryGetString(root, "Action") ?? dto.ActionType ?? string.Empty;
                    // The local action feeds only the changes summary below. The row's ActionType
                    // is always derived from dto.ActionType.
                    var action = NormalizeActionType(rawAction);
                    descriptionText = BuildDescriptionForAction(root, rawAction, taskTitle, projectName, dto.UserName);

                    // For an array root, TryGetProperty throws because it requires an object. The
                    // catch then keeps the sentence already built by BuildDescriptionForAction.
                    if (root.TryGetProperty("items", out var itemsElement) && itemsElement.ValueKind == JsonValueKind.Array)
                    {
                        // Take is applied before nameless entries are skipped, so a skipped entry
                        // still uses one of the three slots.
                        foreach (var item in itemsElement.EnumerateArray().Take(3))
                        {
                            var name = TryGetString(item, "name") ?? TryGetString(item, "assigneeName") ?? TryGetString(item, "fileName");
                            if (string.IsNullOrWhiteSpace(name))
                            {
                                continue;
                            }

                            // A non-boolean isFolder makes GetBoolean throw. The catch then keeps
                            // the cards added so far.
                            var isFolder = item.TryGetProperty("isFolder", out var isFolderElement) && isFolderElement.GetBoolean();
                            // An entry with an assigneeName property always gets the person icon,
                            // whatever isFolder says.
                            var iconKind = item.TryGetProperty("assigneeName", out _) ? "Account" : isFolder ? "Folder" : "File";
                            var sizeBytes = TryGetLong(item, "sizeBytes");
                            // Unlike the single-file branch, a size of 0 is still shown, as "0 Б".
                            cards.Add(new ActivityCardItem(name, sizeBytes.HasValue ? FormatBytes(sizeBytes.Value) : null, iconKind));
                        }

                        // Example: totalCount 10 with 3 cards appends " (и ещё 7…)". A totalCount
                        // that is not a 32-bit integer is ignored.
                        if (root.TryGetProperty("totalCount", out var totalCountElement) &&
                            totalCountElement.TryGetInt32(out var totalCount) &&
                            totalCount > cards.Count)
                        {
                            descriptionText += $" (и ещё {totalCount - cards.Count}…)";
                        }
                    }
                    else
                    {
                        // assigneeName is the last fallback. When it is used, the card below also
                        // exists, so HasFileCard is false and the card is shown instead.
                        fileName = TryGetString(root, "fileName")
                            ?? TryGetString(root, "filename")
                            ?? TryGetString(root, "file")
                            ?? TryGetString(root, "attachedFileName")
                            ?? TryGetString(root, "assigneeName");

                        var assigneeName = TryGetString(root, "assigneeName");
                        if (!string.IsNullOrWhiteSpace(assigneeName))
                        {
                            cards.Add(new ActivityCardItem(assigneeName, null, "Account"));
                        }

                        var fileSizeBytes = TryGetLong(root, "fileSizeBytes")
                            ?? TryGetLong(root, "file_size_bytes")
                            ?? TryGetLong(root, "sizeBytes");
                        // Zero or negative sizes leave the secondary text null.
                        if (fileSizeBytes.HasValue && fileSizeBytes.Value > 0)
                        {
                            fileSecondaryText = FormatBytes(fileSizeBytes.Value);
                        }
                    }

                    var changes = TryGetObject(root, "changes");
                    // The summary replaces the text only while it still equals the normalized raw
                    // description. Any text built earlier in this method is kept.
                    if (changes.HasValue && descriptionText == NormalizeDescription(dto.Description))
                    {
                        var changesSummary = BuildChangesSummary(changes.Value);
                        descriptionText = BuildReadableActivityText(action, projectName, taskTitle, changesSummary);
                    }
                }
                catch
                {
                    // Описание не разобрано как JSON — остаётся текст, полученный до ошибки.
                }
            }

            // The row's ProjectName is null rather than blank, so consumers can test it for
            // presence.
            return new ProjectActivityItemViewModel(
                NormalizeActionType(dto.ActionType),
                descriptionText,
                dto.UserName,
                dto.CreatedAt,
                dto.ProjectId,
                dto.TaskId,
                fileName,
                fileSecondaryText,
                cards,
                string.IsNullOrWhiteSpace(dto.ProjectName) ? null : dto.ProjectName);
        }

        /// <summary>
        /// Builds the sentence for a known action. The key drops non-alphanumerics and lowercases,
        /// so "Comment_Added", "comment-added" and "CommentAdded" all match "commentadded". Fields
        /// missing from the JSON interpolate as empty text.
        /// </summary>
        private static string BuildDescriptionForAction(JsonElement root, string action, string? taskTitle, string? projectName, string userName)
        {
            // Without a task title, the generic word "задача" stands in for the quoted title.
            var taskLabel = string.IsNullOrWhiteSpace(taskTitle) ? "задача" : $"«{taskTitle}»";
            var key = new string(action.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

            // Unknown keys, "taskcreated" and "taskupdated" among them, fall to the generic form.
            // Example: "TaskUpdated" with title Login gives "Редактирование задача «Login»".
            return key switch
            {
                "commentadded" or "commentcreated" => $"{userName} добавил комментарий к задаче {taskLabel}",
                "checklistcreated" => $"{userName} создал чек-лист «{TryGetString(root, "checklistTitle")}» в задаче {taskLabel}",
                "checklistrenamed" => $"{userName} переименовал чек-лист в задаче {taskLabel}",
                "checklistdeleted" => $"{userName} удалил чек-лист «{TryGetString(root, "checklistTitle")}»",
                "checklistitemadded" => $"{userName} добавил пункт в чек-лист задачи {taskLabel}",
                "checklistitemupdated" => $"{userName} изменил пункт чек-листа задачи {taskLabel}",
                "checklistitemdeleted" => $"{userName} удалил пункт чек-листа задачи {taskLabel}",
                "statuschanged" => $"{userName} изменил статус задачи {taskLabel}: {TryGetString(root, "fromName")} → {TryGetString(root, "toName")}",
                "prioritychanged" => $"{userName} изменил приоритет задачи {taskLabel}: {TryGetString(root, "fromName")} → {TryGetString(root, "toName")}",
                "assigneeadded" => $"{userName} добавил исполнителя к задаче {taskLabel}",
                "assigneeremoved" => $"{userName} снял исполнителя с задачи {taskLabel}",
                "assigneecompleted" => $"{TryGetString(root, "assigneeName") ?? userName} отметил задачу {taskLabel} выполненной",
                "assigneeuncompleted" => $"{TryGetString(root, "byUserName") ?? userName} снял отметку выполнения у {TryGetString(root, "assigneeName")}",
                "fileattached" => $"{userName} прикрепил файл к задаче {taskLabel}",
                "filedetached" => $"{userName} открепил файл от задачи {taskLabel}",
                "vfsfilesadded" => $"{userName} добавил файлы в проект «{projectName}»",
                "vfsfilesdeleted" => $"{userName} удалил файлы из проекта «{projectName}»",
                "vfsfoldersadded" => $"{userName} создал папки в проекте «{projectName}»",
                "vfsfoldersdeleted" => $"{userName} удалил папки из проекта «{projectName}»",
                _ => BuildReadableActivityText(NormalizeActionType(action), projectName, taskTitle, null)
            };
        }

        /// <summary>
        /// Maps an action code to a short Russian label and returns "Событие" for blank input.
        /// </summary>
        private static string NormalizeActionType(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "Событие";
            }

            var trimmed = raw.Trim();

            // Уже локализованное значение возвращаем как есть.
            if (trimmed.Any(ch => ch is >= 'А' and <= 'я' or 'ё' or 'Ё'))
            {
                return trimmed;
            }

            // The same key normalization as BuildDescriptionForAction, so both switches accept the
            // same spellings.
            var key = new string(trimmed.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

            return key switch
            {
                "taskcreated" => "Создание",
                "taskupdated" => "Редактирование",
                "taskdeleted" => "Удаление",
                "taskstatuschanged" => "Смена статуса",
                "taskassigned" => "Назначение исполнителя",
                "taskunassigned" => "Снятие исполнителя",
                "fileattached" => "Добавлен файл",
                "filedetached" => "Удалён файл",
                "commentadded" => "Комментарий",
                "commentcreated" => "Комментарий",
                "checklistcreated" or "checklistrenamed" or "checklistdeleted"
                    or "checklistitemadded" or "checklistitemupdated" or "checklistitemdeleted" => "Чек-лист",
                "statuschanged" => "Смена статуса",
                "prioritychanged" => "Приоритет",
                "assigneeadded" or "assigneeremoved" => "Исполнитель",
                "assigneecompleted" => "Выполнено",
                "assigneeuncompleted" => "Снята отметка",
                "vfsfilesadded" or "vfsfilesdeleted" or "vfsfoldersadded" or "vfsfoldersdeleted" => "Файлы проекта",
                _ => trimmed.Replace('_', ' ')
            };
        }

        /// <summary>
        /// Joins the action label with the task title, or with the project name when there is no
        /// title. Extra text follows a colon; for example ("Комментарий", null, "X", null) gives
        /// "Комментарий задача «X»".
        /// </summary>
        private static string BuildReadableActivityText(string? action, string? projectName, string? taskTitle, string? extra)
        {
            var parts = new List<string>
            {
                string.IsNullOrWhiteSpace(action) ? "Событие" : action.Trim()
            };

            if (!string.IsNullOrWhiteSpace(taskTitle))
            {
                parts.Add($"задача «{taskTitle.Trim()}»");
            }
            else if (!string.IsNullOrWhiteSpace(projectName))
            {
                parts.Add($"проект «{projectName.Trim()}»");
            }

            var text = string.Join(" ", parts);
            return string.IsNullOrWhiteSpace(extra) ? text : $"{text}: {extra}";
        }

        /// <summary>
        /// Lists up to six localized field names from the changes object and adds "…" when more
        /// fields exist. For example, eight keys give six names plus "…".
        /// </summary>
        private static string BuildChangesSummary(JsonElement changes)
        {
            if (changes.ValueKind != JsonValueKind.Object)
            {
                return "изменены данные";
            }

            // Names are not deduplicated, so "assigneeId" and "assignee" together show
            // "исполнитель" twice.
            var fields = changes.EnumerateObject()
                .Select(p => LocalizeChangeField(p.Name))
                .Take(6)
                .ToList();

            if (fields.Count == 0)
            {
                return "изменены данные";
            }

            // The object is enumerated a second time only to count all its fields.
            var suffix = changes.EnumerateObject().Count() > fields.Count ? "…" : string.Empty;
            return $"изменены поля: {string.Join(", ", fields)}{suffix}";
        }

        /// <summary>
        /// Translates known field keys to Russian. Matching is exact and case-sensitive; unknown
        /// keys are returned unchanged.
        /// </summary>
        private static string LocalizeChangeField(string rawField)
        {
            if (string.IsNullOrWhiteSpace(rawField))
            {
                return "данные";
            }

            return rawField switch
            {
                "title" => "название",
                "description" => "описание",
                "assigneeId" or "assignee" => "исполнитель",
                "priorityId" or "priority" => "приоритет",
                "deadlineAt" or "dueDate" => "срок",
                "statusId" or "status" => "статус",
                _ => rawField
            };
        }

        /// <summary>
        /// This is a cheap prefilter before JsonDocument.Parse, not a validity check.
        /// </summary>
        private static bool LooksLikeJson(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var trimmed = value.TrimStart();
            return trimmed.StartsWith("{") || trimmed.StartsWith("[");
        }

        /// <summary>
        /// Flattens line breaks to spaces and collapses runs of spaces. For example, "a\r\n  b"
        /// becomes "a b". Tabs and other whitespace are left as they are.
        /// </summary>
        private static string NormalizeDescription(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var normalized = value.Replace("\r", " ").Replace("\n", " ").Trim();
            // A single Replace pass halves a run of spaces, so the loop repeats until no double
            // space remains.
            while (normalized.Contains("  "))
            {
                normalized = normalized.Replace("  ", " ");
            }

            return normalized;
        }

        /// <summary>
        /// Returns null when the element is not an object or lacks the property. A non-string value
        /// returns its JSON text through ToString, so the number 42 gives "42".
        /// </summary>
        private static string? TryGetString(JsonElement root, string propertyName)
        {
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(propertyName, out var value))
            {
                return null;
            }

            return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
        }

        /// <summary>
        /// Only integral JSON numbers that fit in a long are returned. Fractions, strings and
        /// out-of-range numbers give null.
        /// </summary>
        private static long? TryGetLong(JsonElement root, string propertyName)
        {
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(propertyName, out var value))
            {
                return null;
            }

            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number))
            {
                return number;
            }

            return null;
        }

        /// <summary>
        /// Returns the property only when it is itself a JSON object, and null otherwise.
        /// </summary>
        private static JsonElement? TryGetObject(JsonElement root, string propertyName)
        {
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(propertyName, out var value))
            {
                return null;
            }

            return value.ValueKind == JsonValueKind.Object ? value : null;
        }

        /// <summary>
        /// Uses binary units with at most one decimal; for example, 1536 gives "1.5 КБ" and 500
        /// gives "500 Б". The decimal separator follows the current culture.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes >= 1024d * 1024 * 1024)
            {
                return $"{bytes / (1024d * 1024 * 1024):0.#} ГБ";
            }

            if (bytes >= 1024d * 1024)
            {
                return $"{bytes / (1024d * 1024):0.#} МБ";
            }

            if (bytes >= 1024d)
            {
                return $"{bytes / 1024d:0.#} КБ";
            }

            return $"{bytes} Б";
        }

        // View-model элемент ленты: хранит сырые данные для кликабельных навигаций плюс уже
        // распарсенный «человекочитаемый» текст описания действия.
        public sealed class ProjectActivityItemViewModel : ViewModelBase
        {
            /// <summary>
            /// Cards default to an empty array, so Cards is never null for the view.
            /// </summary>
            public ProjectActivityItemViewModel(
                string actionType,
                string descriptionText,
                string userName,
                DateTime createdAt,
                Guid? projectId,
                Guid? taskId,
                string? fileName,
                string? fileSecondaryText,
                IReadOnlyList<ActivityCardItem>? cards = null,
                string? projectName = null)
            {
                ActionType = actionType;
                DescriptionText = descriptionText;
                UserName = userName;
                CreatedAt = createdAt;
                ProjectId = projectId;
                TaskId = taskId;
                FileName = fileName;
                FileSecondaryText = fileSecondaryText;
                Cards = cards ?? Array.Empty<ActivityCardItem>();
                ProjectName = projectName;
            }

            public string ActionType { get; }
            public string DescriptionText { get; }
            public string UserName { get; }
            public DateTime CreatedAt { get; }
            public Guid? ProjectId { get; }
            public Guid? TaskId { get; }
            public string? FileName { get; }
            public string? FileSecondaryText { get; }
            public IReadOnlyList<ActivityCardItem> Cards { get; }
            /// <summary>
            /// A file card shows only when there are no other cards, so cards take precedence over
            /// FileName.
            /// </summary>
            public bool HasFileCard => Cards.Count == 0 && !string.IsNullOrWhiteSpace(FileName);
            public bool HasCards => Cards.Count > 0;
            /// <summary>
            /// Recomputed on every read from CreatedAt. No change notification is raised for it as
            /// time passes.
            /// </summary>
            public string RelativeTimeText => BrameLor.Wpf.Helpers.RelativeTimeFormatter.Format(CreatedAt);
            /// <summary>
            /// Settable so the grouping code can mark the oldest entry of each group after
            /// construction.
            /// </summary>
            public bool IsLastInProjectGroup { get; set; }
            public string? ProjectName { get; }
        }

        /// <summary>
        /// A small card under a feed row. IconKind holds an icon name such as "File", "Folder" or
        /// "Account", as set in MapActivityToUiModel.
        /// </summary>
        public sealed class ActivityCardItem
        {
            public string Name { get; }
            public string? SecondaryText { get; }
            public string IconKind { get; }

            public ActivityCardItem(string name, string? secondaryText = null, string iconKind = "File")
            {
                Name = name;
                SecondaryText = secondaryText;
                IconKind = iconKind;
            }
        }

        /// <summary>
        /// One row of the active-users list. The relative time is recomputed on each read, like the
        /// feed rows.
        /// </summary>
        public sealed class ActiveUserModel
        {
            public ActiveUserModel(string userName, DateTime lastActivityAt)
            {
                UserName = userName;
                LastActivityAt = lastActivityAt;
            }

            public string UserName { get; }
            public DateTime LastActivityAt { get; }
            public string RelativeTimeText => BrameLor.Wpf.Helpers.RelativeTimeFormatter.Format(LastActivityAt);
        }

        /// <summary>
        /// One project's block in the feed. Items arrive already sorted newest first, with the last
        /// one flagged.
        /// </summary>
        public sealed class ProjectActivityGroupModel
        {
            public string ProjectName { get; }
            public IReadOnlyCollection<ProjectActivityItemViewModel> Items { get; }

            public ProjectActivityGroupModel(string projectName, IReadOnlyCollection<ProjectActivityItemViewModel> items)
            {
                ProjectName = projectName;
                Items = items;
            }
        }
    }
}
