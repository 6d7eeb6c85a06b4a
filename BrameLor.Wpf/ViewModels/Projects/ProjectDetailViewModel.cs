/*
 * Hosts the detail screen for one project and coordinates its tab view models for summary, tasks,
 * files, chat and members. LoadProjectAsync stores the project's id, name and description, then
 * initializes each tab in turn, awaiting each one before starting the next. It also hands the
 * files tab any folder path or file id queued before the call. The edit and delete commands are
 * built here and passed to the summary tab. Editing opens the edit dialog on
 * "ProjectDetailDialogHost" and, on a true result, reloads the summary, tasks and files tabs and
 * clears file caches after a root rename.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using BrameLor.Application.Projects.Common;
using BrameLor.Wpf.Helpers;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.ViewModels.Communication;
using BrameLor.Wpf.ViewModels.Projects.ProjectDetail.Tabs;
using BrameLor.Wpf.Models;
using BrameLor.Wpf.Services.VFS;
using MaterialDesignThemes.Wpf;

namespace BrameLor.Wpf.ViewModels.Projects
{
    public class ProjectDetailViewModel : ViewModelBase, IDisposable
{
    private readonly IProjectService _projectService;
    private readonly IProjectUpdateNotifier _projectUpdateNotifier;
    private readonly INavigationService _navigationService;
    private readonly IDialogService _dialogService;
    private readonly ISnackbarMessageQueue _snackbarMessageQueue;
    private readonly IFileSystemHandler _fileSystemHandler;
    private bool _disposed;

    private int _selectedTabIndex = 3;
    /// <summary>Индекс вкладок: 0 — Обзор, 1 — Задачи, 2 — Файлы, 3 — Чат, 4 — Участники. По умолчанию — Чат.</summary>
    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set => SetProperty(ref _selectedTabIndex, value);
    }

    /// <summary>Путь папки проекта для перехода на вкладку Файлы (файловый менеджер по этой папке). Задаётся перед навигацией из другого представления.</summary>
    public string? PendingFilesFolderPath { get; set; }

    /// <summary>При переходе с карточки целевого проекта (перемещение файлов): выделить файл после загрузки списка.</summary>
    public Guid? PendingSelectFileId { get; set; }
    /// <summary>
    /// Only LoadProjectAsync sets this id, and the edit, delete and rename steps read it.
    /// </summary>
    private Guid _projectId;
    private string _projectName = "";
    private string _projectDescription = "";

    public Guid ProjectId => _projectId;

    public string ProjectName
    {
        get => _projectName;
        private set => SetProperty(ref _projectName, value);
    }

    public string ProjectDescription
    {
        get => _projectDescription;
        private set => SetProperty(ref _projectDescription, value);
    }

    // Вкладки проекта
    public BrameLor.Wpf.ViewModels.Projects.ProjectDetail.Tabs.ProjectSummaryViewModel SummaryViewModel { get; }
    public ProjectTasksViewModel TasksViewModel { get; }
    public Projects.ProjectDetail.Tabs.ProjectFilesViewModel FilesViewModel { get; }
    public BrameLor.Wpf.ViewModels.Communication.ChatViewModel ChatViewModel { get; }
    public Projects.ProjectDetail.Tabs.ProjectMembersViewModel MembersViewModel { get; }

    // Команды
    public ICommand EditProjectCommand { get; }
    public ICommand DeleteProjectCommand { get; }

    public ProjectDetailViewModel(
        BrameLor.Wpf.ViewModels.Projects.ProjectDetail.Tabs.ProjectSummaryViewModel summaryViewModel,
        ProjectTasksViewModel tasksViewModel,
        BrameLor.Wpf.ViewModels.Projects.ProjectDetail.Tabs.ProjectFilesViewModel filesViewModel,
        BrameLor.Wpf.ViewModels.Communication.ChatViewModel chatViewModel,
        ProjectMembersViewModel membersViewModel,
        IProjectService projectService,
        IProjectUpdateNotifier projectUpdateNotifier,
        INavigationService navigationService,
        IDialogService dialogService,
        ISnackbarMessageQueue snackbarMessageQueue,
        IFileSystemHandler fileSystemHandler)
    {
        // The summary tab gets its navigation callback first, and both commands must exist before
        // BindProjectCommands, since it receives them as values.
        SummaryViewModel = summaryViewModel;
        SummaryViewModel.BindNavigateToTasks(NavigateToTasksFromSummary);
        EditProjectCommand = new AsyncRelayCommand(EditProjectAsync);
        DeleteProjectCommand = new AsyncRelayCommand(DeleteProjectAsync);
        SummaryViewModel.BindProjectCommands(EditProjectCommand, DeleteProjectCommand);
        TasksViewModel = tasksViewModel;
        FilesViewModel = filesViewModel;
        ChatViewModel = chatViewModel;
        MembersViewModel = membersViewModel;
        _projectService = projectService;
        _projectUpdateNotifier = projectUpdateNotifier;
        _navigationService = navigationService;
        _dialogService = dialogService;
        _snackbarMessageQueue = snackbarMessageQueue;
        _fileSystemHandler = fileSystemHandler;
    }

    public async Task LoadProjectAsync(Guid projectId, string projectName, string projectDescription)
    {
        System.Console.WriteLine($"DEBUG: ProjectDetailViewModel.LoadProjectAsync - загружаем проект {projectName} (ID: {projectId})");
        _projectId = projectId;
        ProjectName = projectName ?? string.Empty;
        ProjectDescription = projectDescription ?? string.Empty;

        // The summary tab is loaded first, with null name or description already turned into empty
        // strings.
        await SummaryViewModel.LoadSummaryAsync(_projectId, ProjectName, ProjectDescription);

        // The tasks tab receives a minimal DTO carrying only the id, name and description.
        var project = new ProjectDto
        {
            Id = projectId,
            Name = ProjectName,
            Description = ProjectDescription
        };

        // Инициализируем задачи для проекта
        System.Console.WriteLine($"DEBUG: ProjectDetailViewModel.LoadProjectAsync - инициализируем TasksViewModel");
        await TasksViewModel.InitializeAsync(project);
        System.Console.WriteLine($"DEBUG: ProjectDetailViewModel.LoadProjectAsync - TasksViewModel инициализирован");

        // Инициализируем файлы для проекта (и папку в открытии, если задана)
        System.Console.WriteLine($"DEBUG: ProjectDetailViewModel.LoadProjectAsync - инициализируем FilesViewModel");
        // The pending values are copied and then cleared so they apply to this load only; the
        // reload after an edit passes no folder or file id.
        var initialFolderPath = PendingFilesFolderPath;
        PendingFilesFolderPath = null;
        var selectFileId = PendingSelectFileId;
        PendingSelectFileId = null;
        await FilesViewModel.InitializeAsync(projectId, ProjectName, initialFolderPath, selectFileId);
        System.Console.WriteLine($"DEBUG: ProjectDetailViewModel.LoadProjectAsync - FilesViewModel инициализирован");

        // Инициализируем чат для проекта
        System.Console.WriteLine($"DEBUG: ProjectDetailViewModel.LoadProjectAsync - инициализируем ChatViewModel для проекта");
        // The chat is keyed by the entity type "Project" plus the id as a string.
        await ChatViewModel.InitializeForEntityAsync("Project", projectId.ToString());
        System.Console.WriteLine($"DEBUG: ProjectDetailViewModel.LoadProjectAsync - ChatViewModel инициализирован");

        // Инициализируем участников проекта
        System.Console.WriteLine($"DEBUG: ProjectDetailViewModel.LoadProjectAsync - инициализируем MembersViewModel");
        await MembersViewModel.InitializeAsync(projectId);
        System.Console.WriteLine($"DEBUG: ProjectDetailViewModel.LoadProjectAsync - MembersViewModel инициализирован");
    }

    /// <summary>
    /// The summary tab calls this through the callback bound in the constructor, passing the
    /// category the user picked.
    /// </summary>
    private void NavigateToTasksFromSummary(ProjectTaskSummaryCategory category)
    {
        // При переходе из сводки по вкладке «Задачи» всегда показываем внешний вид вкладки: закрываем полноэкранную «Детализацию задачи», если открыта (в т.ч. когда она была открыта из вкладки «Обзор»).
        if (System.Windows.Application.Current.MainWindow?.DataContext is MainViewModel mainViewModel)
            mainViewModel.HideTaskDetail();
        TasksViewModel.ApplySummaryCategoryFilter(category, suppressNextTaskOpen: true);
        // The switch to index 1, the Tasks tab, is queued at Background priority, so it runs after
        // higher-priority dispatcher work already pending instead of inside this handler.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(() => SelectedTabIndex = 1));
    }

    /// <summary>
    /// Opens a fresh edit dialog with the current values and waits for it to close; only a true
    /// result changes anything here. The chat and members tabs are not reloaded after an edit.
    /// </summary>
    private async Task EditProjectAsync()
    {
        // Создаем DTO из текущих данных
        var project = new ProjectDto
        {
            Id = _projectId,
            Name = ProjectName,
            Description = ProjectDescription
        };
        
        // Создаем и инициализируем ViewModel для диалога
        var editViewModel = new EditProjectViewModel(
            _projectService, 
            _snackbarMessageQueue,
            _projectUpdateNotifier);
        // Passing the DTO gives the dialog this project's id, so its save updates this project.
        editViewModel.LoadProject(project);
        
        // The old name is captured before the dialog because ProjectName is overwritten on save
        // and the cache step below needs the old root path.
        var previousProjectName = ProjectName;

        // Показываем диалог
        var result = await DialogHost.Show(editViewModel, "ProjectDetailDialogHost");

        // Если диалог закрыт с результатом true, обновляем данные
        if (result is bool saved && saved)
        {
            // Обновляем локальные данные
            ProjectName = editViewModel.ProjectName;
            ProjectDescription = editViewModel.ProjectDescription;
            
            // The summary, tasks and files tabs are reloaded one after another with the dialog's
            // values.
            await SummaryViewModel.LoadSummaryAsync(_projectId, editViewModel.ProjectName, editViewModel.ProjectDescription);

            // Обновляем дочерние вкладки чтобы подтянуть корректный ProjectName,
            // но не сбрасывать пользовательский фильтр списка задач.
            var updatedProject = new ProjectDto
            {
                Id = _projectId,
                Name = editViewModel.ProjectName,
                Description = editViewModel.ProjectDescription
            };
            await TasksViewModel.InitializeAsync(updatedProject);

            // Unlike LoadProjectAsync, this reload passes no queued folder path or file id.
            await FilesViewModel.InitializeAsync(_projectId, editViewModel.ProjectName, null, null);

            // При переименовании корня проекта пути дочерних файлов меняются (/OldName → /NewName).
            // Сбрасываем кеш FileSystemHandler, чтобы проводник и операции видели актуальный FullPath.
            var oldPrefix = "/" + previousProjectName.Trim();
            var newPrefix = "/" + editViewModel.ProjectName.Trim();
            if (!string.Equals(oldPrefix, newPrefix, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(previousProjectName) &&
                !string.IsNullOrWhiteSpace(editViewModel.ProjectName))
            {
                await _fileSystemHandler.InvalidateCachesAfterProjectRootRenameAsync(oldPrefix, newPrefix);
            }
        }
    }
    
    /// <summary>
    /// Asks for confirmation on the same dialog host and stops if the user declines. On success the
    /// notifier is told first, then the message is shown and the screen moves to the project list.
    /// A false result keeps the user here with an error message.
    /// </summary>
    private async Task DeleteProjectAsync()
    {
        var confirmed = await _dialogService.ShowConfirmationDialogAsync(
            $"Вы уверены, что хотите удалить проект '{ProjectName}'? Это действие нельзя будет отменить.",
            "Подтверждение удаления",
            "ProjectDetailDialogHost");
            
        if (!confirmed)
            return;
            
        // Удаляем проект
        var success = await _projectService.DeleteProjectAsync(_projectId);
        
        if (success)
        {
            // Уведомляем все компоненты об удалении проекта
            _projectUpdateNotifier.NotifyProjectDeleted(_projectId);
            
            // Показываем сообщение об успешном удалении
            _snackbarMessageQueue.Enqueue(new NotificationMessage(
                $"Проект '{ProjectName}' успешно удален.",
                NotificationType.Success));
            
            // Переходим на страницу проектов
            _navigationService.NavigateTo<ProjectsViewModel>();
        }
        else
        {
            // Показываем сообщение об ошибке
            _snackbarMessageQueue.Enqueue(new NotificationMessage(
                "Не удалось удалить проект. Попробуйте снова.",
                NotificationType.Error));
        }
    }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls do nothing.
        if (_disposed) return;
        _disposed = true;
        // The files tab is disposed only if it implements IDisposable; otherwise the cast yields
        // null and nothing happens.
        TasksViewModel.DetachFromTaskUpdateNotifier();
        (FilesViewModel as IDisposable)?.Dispose();
    }
}
}
