/*
 * Shows up to ten recent activity entries on the dashboard and opens the task or project an entry
 * refers to. The constructor starts loading without awaiting. Each returned DTO becomes an item
 * with its action type and description translated, and the no-data flag is set when the result is
 * null or empty. Opening an item prefers its task. If the item also has a project, it goes through
 * the main window's view model to that project's task tab; otherwise it opens the task detail
 * page. An item with only a project opens the project detail page, using cached project data when
 * a snapshot is available.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BrameLor.Wpf.Services;

namespace BrameLor.Wpf.ViewModels.Widgets
{
    public class ActivityStreamWidgetViewModel : MainDashboardWidgetViewModelBase
    {
        private readonly IMainDashboardService _dashboardService;
        private readonly INavigationService _navigationService;
        private readonly IProjectSnapshotCache _projectSnapshotCache;
        /// <summary>
        /// Starts as true, so the widget shows its loading state from the moment it is created.
        /// </summary>
        private bool _isLoading = true;
        private bool _showNoDataMessage;

        public ObservableCollection<ActivityStreamItemViewModel> Activities { get; }
            = new ObservableCollection<ActivityStreamItemViewModel>();

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public bool ShowNoDataMessage
        {
            get => _showNoDataMessage;
            set => SetProperty(ref _showNoDataMessage, value);
        }

        public ICommand OpenActivityCommand { get; }

        /// <summary>
        /// The widget's dashboard placement is fixed here: row 1, column 1, spanning one cell.
        /// </summary>
        public ActivityStreamWidgetViewModel(
            IMainDashboardService dashboardService,
            INavigationService navigationService,
            IProjectSnapshotCache projectSnapshotCache)
            : base(new MainDashboardWidgetModel(
                id: "widget-3",
                type: "ActivityStream",
                title: "Лента активности",
                row: 1,
                column: 1,
                rowSpan: 1,
                columnSpan: 1))
        {
            _dashboardService = dashboardService;
            _navigationService = navigationService;
            _projectSnapshotCache = projectSnapshotCache;
            OpenActivityCommand = new RelayCommand<ActivityStreamItemViewModel>(OpenActivity);
            _ = LoadActivitiesAsync();
        }

        private void OpenActivity(ActivityStreamItemViewModel? item)
        {
            if (item == null)
            {
                return;
            }

            // Приоритет - задача; К ней — переключение на вкладку Задачи с раскрытой строкой.
            if (item.TaskId.HasValue && item.TaskId.Value != Guid.Empty)
            {
                // Opening the task inside the project's task tab needs both a project id and a
                // MainViewModel as the main window's DataContext. If either is missing, the code
                // falls through to the task detail page.
                if (item.ProjectId.HasValue && item.ProjectId.Value != Guid.Empty)
                {
                    var mainViewModel = (System.Windows.Application.Current.MainWindow as System.Windows.FrameworkElement)?.DataContext as MainViewModel;

                    if (mainViewModel != null)
                    {
                        // Not awaited. The project description is passed as an empty string.
                        _ = mainViewModel.NavigateToProjectTasksAndShowTaskAsync(
                            item.ProjectId.Value,
                            item.TaskId.Value,
                            item.ProjectName,
                            string.Empty);
                        return;
                    }
                }

                _navigationService.NavigateToTaskDetail(item.TaskId.Value);
                return;
            }

            // A Guid.Empty id counts as missing. An item with neither a usable task id nor a
            // usable project id does nothing.
            if (item.ProjectId.HasValue && item.ProjectId.Value != Guid.Empty)
            {
                var projectId = item.ProjectId.Value;

                // Актуализируем навигацию данными о проекте из снимка (активный проект первичен относительно устаревшего кэша ленты).
                var navigationProjectName = item.ProjectName;
                var navigationProjectDescription = string.Empty;
                // On a cache miss, the item's stored project name is used with an empty
                // description.
                if (_projectSnapshotCache.TryGetProject(projectId, out var projectSnapshot))
                {
                    navigationProjectName = projectSnapshot.Name;
                    navigationProjectDescription = projectSnapshot.Description;
                }

                _navigationService.NavigateToProjectDetail(projectId, navigationProjectName, navigationProjectDescription);
            }
        }

        private async System.Threading.Tasks.Task LoadActivitiesAsync()
        {
            IsLoading = true;
            ShowNoDataMessage = false;

            // Requests 10 entries. A null result leaves Activities untouched and turns on the
            // no-data message. A non-null result replaces the list, and the message shows only if
            // the list ends up empty.
            var result = await _dashboardService.GetActivityStreamAsync(10);

            if (result != null)
            {
                Activities.Clear();
                foreach (var item in result)
                {
                    Activities.Add(ActivityStreamItemViewModel.FromDto(item));
                }

                ShowNoDataMessage = Activities.Count == 0;
            }
            else
            {
                ShowNoDataMessage = true;
            }

            IsLoading = false;
        }

        /// <summary>
        /// An init-only display model for one entry. Its ProjectId and TaskId decide where
        /// OpenActivity navigates.
        /// </summary>
        public sealed class ActivityStreamItemViewModel
        {
            public Guid Id { get; init; }
            public string ActionType { get; init; } = string.Empty;
            public string Description { get; init; } = string.Empty;
            public string UserName { get; init; } = string.Empty;
            public DateTime CreatedAt { get; init; }
            public string ProjectName { get; init; }
            public string TaskTitle { get; init; }
            public Guid? ProjectId { get; init; }
            public Guid? TaskId { get; init; }

            public static ActivityStreamItemViewModel FromDto(BrameLor.Application.Dashboard.Common.ActivityStreamItemDto dto)
            {
                return new ActivityStreamItemViewModel
                {
                    Id = dto.Id,
                    ActionType = LocalizeActionType(dto.ActionType),
                    Description = LocalizeDescription(dto.Description),
                    UserName = dto.UserName,
                    CreatedAt = dto.CreatedAt,
                    ProjectName = dto.ProjectName,
                    TaskTitle = dto.TaskTitle,
                    ProjectId = dto.ProjectId,
                    TaskId = dto.TaskId
                };
            }

            /// <summary>
            /// Null, empty or whitespace-only input becomes an empty string.
            /// </summary>
            private static string LocalizeActionType(string raw)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return string.Empty;
                }

                // Only letters and digits are kept, and the result is lowercased before matching.
                // So "Task_Created", "task-created" and "TaskCreated" all become "taskcreated" and
                // get the same label. Unknown tokens return the original text unchanged.
                var token = new string(raw.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                return token switch
                {
                    "taskcreated" => "Создание",
                    "taskupdated" => "Редактирование",
                    "taskdeleted" => "Удаление",
                    "fileattached" => "Добавлен файл",
                    "filedetached" => "Файл откреплён",
                    "commentadded" => "Комментарий",
                    _ => raw
                };
            }

            private static string LocalizeDescription(string raw)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return string.Empty;
                }

                // Every case-insensitive occurrence of the English phrase is replaced with its
                // Russian form. Any other text is returned unchanged.
                return raw
                    .Replace("File Attached", "Файл прикреплен", StringComparison.OrdinalIgnoreCase)
                    .Replace("File attached", "Файл прикреплен", StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
