using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using BrameLor.Application.Projects.Common;
using BrameLor.Application.Tasks.Common;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.ViewModels.Tasks;
using BrameLor.Wpf.Helpers;
using MaterialDesignThemes.Wpf;
using System;

namespace BrameLor.Wpf.ViewModels
{
    /// <summary>
    /// Модель задачи для отображения в UI
    /// </summary>
    public class TaskDisplayModel
    {
        public TaskDto Task { get; }
        public string StatusName { get; }
        public string PriorityName { get; }
        public string ProjectName { get; }

        public TaskDisplayModel(TaskDto task, string statusName, string priorityName, string projectName = "")
        {
            Task = task;
            StatusName = statusName;
            PriorityName = priorityName;
            ProjectName = projectName;
        }

        // Свойства для удобного доступа к данным задачи
        public Guid Id => Task.Id;
        public string Title => Task.Title;
        public string Description => Task.Description;
        public DateTime? DeadlineAt => Task.DeadlineAt;
    }

    /// <summary>
    /// Модель представления для вкладки задач проекта
    /// </summary>
    public class ProjectTasksViewModel : ViewModelBase
    {
        private readonly ITaskService _taskService;
        private readonly ITaskUpdateNotifier _taskUpdateNotifier;
        private ObservableCollection<TaskDisplayModel> _tasks = new();
        private List<TaskDisplayModel> _allTasks = new();
        private ProjectTaskSummaryCategory _activeSummaryFilter = ProjectTaskSummaryCategory.Total;
        private ProjectDto? _selectedProject;
        private Dictionary<long, string> _statusLookup = new();
        private Dictionary<long, string> _priorityLookup = new();
        private readonly ILookupService _lookupService;
        private bool _suppressNextTaskOpen;
        private readonly Func<AddTaskViewModel> _addTaskViewModelFactory;
        private readonly Func<TaskDetailViewModel> _taskDetailViewModelFactory;
        private string? _errorMessage;
        private bool _isLoading;
        private bool _notifierDetached;

        /// <summary>
        /// ViewModel для панели сводки по задачам проекта
        /// </summary>
        public TaskOverviewViewModel OverviewViewModel { get; }

        /// <summary>
        /// Коллекция задач для отображения
        /// </summary>
        public ObservableCollection<TaskDisplayModel> Tasks
        {
            get => _tasks;
            set
            {
                if (SetProperty(ref _tasks, value))
                {
                    OnPropertyChanged(nameof(HasNoTasks));
                }
            }
        }

        /// <summary>
        /// Отображен ли пустой список задач
        /// </summary>
        public bool HasNoTasks => Tasks.Count == 0 && !IsLoading && string.IsNullOrEmpty(ErrorMessage);

        /// <summary>
        /// Получить имя статуса по идентификатору
        /// </summary>
        public string GetStatusName(long statusId)
        {
            // When an id is unknown, including when the lookups failed to load, the id itself is
            // returned as text. For example, status 7 with no entry gives "7".
            return _statusLookup.TryGetValue(statusId, out var name) ? name : statusId.ToString();
        }

        /// <summary>
        /// Получить имя приоритета по идентификатору
        /// </summary>
        public string GetPriorityName(long priorityId)
        {
            return _priorityLookup.TryGetValue(priorityId, out var name) ? name : priorityId.ToString();
        }

        /// <summary>
        /// Состояние загрузки данных
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (SetProperty(ref _isLoading, value))
                {
                    // CreateTask is disabled while loading. Its CanExecute has to be re-raised
                    // here because AsyncRelayCommand is told explicitly.
                    CreateTaskCommand.RaiseCanExecuteChanged();
                    OnPropertyChanged(nameof(HasNoTasks));
                }
            }
        }

        /// <summary>
        /// Сообщение об ошибке
        /// </summary>
        public string? ErrorMessage
        {
            get => _errorMessage;
            set
            {
                if (SetProperty(ref _errorMessage, value))
                {
                    OnPropertyChanged(nameof(HasNoTasks));
                }
            }
        }

        /// <summary>
        /// Команда для создания новой задачи
        /// </summary>
        public AsyncRelayCommand CreateTaskCommand { get; }

        /// <summary>
        /// Команда для открытия деталей задачи
        /// </summary>
        public ICommand OpenTaskDetailCommand { get; }

        /// <summary>
        /// Отображается отфильтрованный список по клику на карточках сводки
        /// </summary>
        public bool IsSummaryFilterActive => _activeSummaryFilter != ProjectTaskSummaryCategory.Total;

        /// <summary>
        /// Команда сброса фильтра сводки и показа всех задач
        /// </summary>
        public ICommand ShowAllTasksCommand { get; }

        public ProjectTasksViewModel(
            ITaskService taskService,
            ILookupService lookupService,
            TaskOverviewViewModel overviewViewModel,
            Func<AddTaskViewModel> addTaskViewModelFactory,
            Func<TaskDetailViewModel> taskDetailViewModelFactory,
            ITaskUpdateNotifier taskUpdateNotifier)
        {
            _taskService = taskService;
            _lookupService = lookupService;
            _addTaskViewModelFactory = addTaskViewModelFactory;
            _taskDetailViewModelFactory = taskDetailViewModelFactory;
            _taskUpdateNotifier = taskUpdateNotifier;
            OverviewViewModel = overviewViewModel;
            CreateTaskCommand = new AsyncRelayCommand(CreateTaskAsync, CanCreateTask);
            OpenTaskDetailCommand = new AsyncRelayCommand<TaskDisplayModel>(OpenTaskDetailAsync);
            ShowAllTasksCommand = new RelayCommand(_ => ShowAllTasks(), _ => IsSummaryFilterActive);
            
            Title = "Задачи проекта";

            // Подписываемся на события обновления задач
            _taskUpdateNotifier.TaskDeleted += OnTaskDeleted;
            _taskUpdateNotifier.TaskUpdated += OnTaskUpdated;
        }

        /// <summary>
        /// This method is idempotent, so repeated calls never unsubscribe twice. The notifier holds
        /// references to this view model until this method runs.
        /// </summary>
        public void DetachFromTaskUpdateNotifier()
        {
            if (_notifierDetached)
            {
                return;
            }

            _taskUpdateNotifier.TaskDeleted -= OnTaskDeleted;
            _taskUpdateNotifier.TaskUpdated -= OnTaskUpdated;
            _notifierDetached = true;
        }

        /// <summary>
        /// Инициализация ViewModel для конкретного проекта
        /// </summary>
        public async Task InitializeAsync(ProjectDto project)
        {
            System.Console.WriteLine($"DEBUG: ProjectTasksViewModel.InitializeAsync - инициализация для проекта {project.Name} (ID: {project.Id})");
            SelectedProject = project;
            // The filter is reset before loading, so switching projects always starts with every
            // task visible.
            _activeSummaryFilter = ProjectTaskSummaryCategory.Total;
            ErrorMessage = null;
            // Lookups must load before tasks, because the display models take their status and
            // priority names when they are built. If the order is reversed, every row shows raw
            // ids until the next reload.
            await LoadLookups();
            await LoadTasks();
            NotifySummaryFilterChanged();
            System.Console.WriteLine($"DEBUG: ProjectTasksViewModel.InitializeAsync - завершено, задач загружено: {Tasks.Count}");
        }

        /// <summary>
        /// Применяет фильтр по категории (клик по блоку сводки)
        /// </summary>
        /// <param name="suppressNextTaskOpen">Если true — следующий клик по строке не откроет задачу (клик сделан по карточке сводки)</param>
        public void ApplySummaryCategoryFilter(ProjectTaskSummaryCategory category, bool suppressNextTaskOpen = false)
        {
            _activeSummaryFilter = category;

            // The flag is only ever set here and never cleared here. It stays set until
            // TryConsumeSuppressTaskOpen consumes it on the next row click, so the click on a
            // summary card does not also open a task.
            if (suppressNextTaskOpen)
            {
                _suppressNextTaskOpen = true;
            }

            RefreshVisibleTasks();
            NotifySummaryFilterChanged();
        }

        private void ShowAllTasks()
        {
            ApplySummaryCategoryFilter(ProjectTaskSummaryCategory.Total);
        }

        private void NotifySummaryFilterChanged()
        {
            OnPropertyChanged(nameof(IsSummaryFilterActive));
            // Пересчитать CanExecute для кнопки «Все задачи» сразу после смены фильтра
            // (без этого команда не выполняется до случайного триггера CommandManager.RequerySuggested)
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Проверяет и сбрасывает флаг подавления открытия задачи
        /// (вызывается из code-behind DataGrid по каждому клику)
        /// </summary>
        public bool TryConsumeSuppressTaskOpen()
        {
            // This is a one-shot check. It returns true at most once for each time the flag is
            // set, then resets the flag.
            if (!_suppressNextTaskOpen)
            {
                return false;
            }

            _suppressNextTaskOpen = false;
            return true;
        }

        /// <summary>
        /// Обработчик события удаления задачи
        /// </summary>
        private void OnTaskDeleted(Guid taskId)
        {
            // Deletions that do not match any task in the list are ignored, and the visible list
            // is only rebuilt when something was actually removed.
            var taskToRemove = _allTasks.FirstOrDefault(t => t.Id == taskId);
            if (taskToRemove != null)
            {
                _allTasks.Remove(taskToRemove);
                RefreshVisibleTasks();
            }
        }

        /// <summary>
        /// Обработчик события обновления задачи
        /// </summary>
        private void OnTaskUpdated(TaskDto updatedTask)
        {
            var index = _allTasks.FindIndex(t => t.Id == updatedTask.Id);
            // Updates for tasks that are not in this project's list are ignored. A task moved into
            // this project from elsewhere only appears after the next full load.
            if (index >= 0)
            {
                // The project name is left empty here, as it is in LoadTasks, and the names come
                // from the lookups loaded at initialization. The model is replaced rather than
                // edited because TaskDisplayModel is read-only.
                var updatedDisplayModel = new TaskDisplayModel(
                    updatedTask,
                    GetStatusName(updatedTask.StatusId),
                    GetPriorityName(updatedTask.PriorityId),
                    "" // ProjectName
                );
                _allTasks[index] = updatedDisplayModel;
                RefreshVisibleTasks();
            }
        }

        /// <summary>
        /// Обновляет отображаемую коллекцию согласно активному фильтру сводки
        /// </summary>
        private void RefreshVisibleTasks()
        {
            // _allTasks always holds the unfiltered project list, and Tasks is only ever rebuilt
            // from it. Filtering goes by status name, so a task whose status id is missing from
            // the lookup shows its id as text and is matched on that text.
            var filteredTasks = _allTasks
                .Where(t => ProjectTaskSummaryClassifier.MatchesCategory(t.StatusName, _activeSummaryFilter))
                .ToList();
            // A new collection is assigned rather than cleared and refilled, so the Tasks setter
            // raises change notifications for both Tasks and HasNoTasks in one step.
            Tasks = new ObservableCollection<TaskDisplayModel>(filteredTasks);
        }

        /// <summary>
        /// Загрузить задачи проекта
        /// </summary>
        private async Task LoadTasks()
        {
            if (SelectedProject == null)
            {
                System.Console.WriteLine("DEBUG: ProjectTasksViewModel.LoadTasks - проект не выбран");
                // ErrorMessage is cleared by the callers before a new load, so an earlier error
                // does not keep HasNoTasks false.
                ErrorMessage = "Проект не выбран";
                return;
            }

            System.Console.WriteLine($"DEBUG: ProjectTasksViewModel.LoadTasks - загружаем задачи для проекта {SelectedProject.Name} (ID: {SelectedProject.Id})");

            try
            {
                // IsLoading is set inside the try, so the finally block always clears it, even
                // when the service call throws.
                IsLoading = true;
                var tasks = await _taskService.GetTasksByProjectAsync(SelectedProject.Id);
                System.Console.WriteLine($"DEBUG: ProjectTasksViewModel.LoadTasks - получено задач от API: {tasks.Count()}");
                
                // Преобразуем TaskDto в TaskDisplayModel
                var taskDisplayModels = tasks.Select(task => new TaskDisplayModel(
                    task,
                    GetStatusName(task.StatusId),
                    GetPriorityName(task.PriorityId),
                    "" // ProjectName
                ));

                _allTasks = taskDisplayModels.ToList();
                RefreshVisibleTasks();

                System.Console.WriteLine($"DEBUG: ProjectTasksViewModel.LoadTasks - создано TaskDisplayModel: {_allTasks.Count}, отображено: {Tasks.Count}");
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"DEBUG: ProjectTasksViewModel.LoadTasks - ошибка: {ex.Message}");
                ErrorMessage = $"Ошибка загрузки задач: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Загрузить справочники статусов и приоритетов
        /// </summary>
        private async Task LoadLookups()
        {
            try
            {
                var statuses = await _lookupService.GetTaskStatusesAsync(false);
                var priorities = await _lookupService.GetPrioritiesAsync(false);

                // Создаем словари для быстрого поиска
                _statusLookup = statuses.ToDictionary(s => s.Id, s => s.Name);
                _priorityLookup = priorities.ToDictionary(p => p.Id, p => p.Name);
            }
            catch (Exception ex)
            {
                // A lookup failure does not stop task loading. The rows then show numeric ids
                // instead of names.
                ErrorMessage = $"Ошибка загрузки справочников: {ex.Message}";
            }
        }

        /// <summary>
        /// Создать новую задачу
        /// </summary>
        private async Task CreateTaskAsync()
        {
            if (SelectedProject == null)
            {
                ErrorMessage = "Проект не выбран";
                return;
            }

            try
            {
                // Открываем диалог создания задачи
                var addTaskViewModel = _addTaskViewModelFactory();
                await addTaskViewModel.InitializeAsync(SelectedProject.Id);

                // Открываем диалог в DialogHost проекта
                var result = await DialogHost.Show(addTaskViewModel, "ProjectDetailDialogHost");

                // Only an explicit true result from the dialog triggers a reload. A cancel, a null
                // result or any other value leaves the list unchanged.
                if (result is bool success && success)
                {
                    // Перезагружаем список задач
                    ErrorMessage = null;
                    await LoadTasks();
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Ошибка при создании задачи: {ex.Message}";
            }
        }

        /// <summary>
        /// Открыть детали задачи
        /// </summary>
        private async Task OpenTaskDetailAsync(TaskDisplayModel? taskDisplayModel)
        {
            // The command parameter can be null when no row is bound.
            if (taskDisplayModel == null)
                return;

            try
            {
                // Получаем MainViewModel из Application.Current.MainWindow.DataContext
                var mainWindow = System.Windows.Application.Current.MainWindow;
                // Nothing happens when the main window's DataContext is not a MainViewModel.
                if (mainWindow?.DataContext is MainViewModel mainViewModel)
                {
                    // Открываем детали задачи через MainViewModel
                    await mainViewModel.ShowTaskDetailAsync(taskDisplayModel.Task.Id);
                }
            }
            catch (Exception)
            {
                // Тихий fail: если не удалось открыть детали, пользователь остается на вкладке карточки проекта
            }
        }

        /// <summary>
        /// Проверка возможности создания задачи
        /// </summary>
        private bool CanCreateTask()
        {
            return SelectedProject != null && !IsLoading;
        }

        /// <summary>
        /// Выбранный проект
        /// </summary>
        public ProjectDto? SelectedProject
        {
            get => _selectedProject;
            private set => SetProperty(ref _selectedProject, value);
        }
    }
}
