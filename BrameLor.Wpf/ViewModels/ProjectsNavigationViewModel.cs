/*
 * Keeps the project list in the navigation panel and navigates to a project or to the full list.
 * The list loads only when the panel is first expanded, reading the snapshot cache or loading
 * through it. After that, local notifier events and SignalR member events edit the list in place
 * on the UI dispatcher and keep the cache in step. A remote member-added event also forces a fresh
 * reload. While a load is running, further reload requests collapse into one rerun. Every item
 * description is cut to 50 characters plus an ellipsis.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.ViewModels.Projects;
using BrameLor.Wpf.Services.SignalR;

namespace BrameLor.Wpf.ViewModels;

public class ProjectsNavigationViewModel : ViewModelBase
{
    private readonly IProjectService _projectService;
    private readonly INavigationService _navigationService;
    private readonly IProjectUpdateNotifier _projectUpdateNotifier;
    private readonly SignalRService _signalRService;
    private readonly IProjectSnapshotCache _projectSnapshotCache;
    /// <summary>
    /// Newly added projects are inserted at index 0, so the most recent appears first.
    /// </summary>
    private ObservableCollection<ProjectNavigationItem> _projects = new();
    private bool _isProjectsLoading;
    private bool _isProjectsExpanded;
    /// <summary>
    /// Set when a forced reload arrives during a running load. The finally block of
    /// ForceReloadProjectsAsync clears it and starts one rerun, however many requests came in.
    /// </summary>
    private volatile bool _pendingReload;
    /// <summary>
    /// Set only after a load succeeds, so a failed load lets the next expand try again.
    /// </summary>
    private bool _projectsLoaded;

    public ObservableCollection<ProjectNavigationItem> Projects
    {
        get => _projects;
        set => SetProperty(ref _projects, value);
    }

    public bool IsProjectsLoading
    {
        get => _isProjectsLoading;
        set => SetProperty(ref _isProjectsLoading, value);
    }

    public bool IsProjectsExpanded
    {
        get => _isProjectsExpanded;
        set
        {
            // SetProperty returns false when the value is unchanged, so only a real switch to
            // expanded triggers a load; LoadProjectsAsync itself skips once a load has completed.
            if (SetProperty(ref _isProjectsExpanded, value) && value)
            {
                // Загружаем проекты при первом раскрытии списка
                _ = LoadProjectsAsync();
            }
        }
    }

    /// <summary>
    /// Raised with the project name just before navigating.
    /// </summary>
    public event Action<string>? ProjectSelected;

    public ICommand NavigateToProjectCommand { get; }
    public ICommand NavigateToAllProjectsCommand { get; }

    public ProjectsNavigationViewModel(
        IProjectService projectService,
        INavigationService navigationService,
        IProjectUpdateNotifier projectUpdateNotifier,
        SignalRService signalRService,
        IProjectSnapshotCache projectSnapshotCache)
    {
        _projectService = projectService;
        _navigationService = navigationService;
        _projectUpdateNotifier = projectUpdateNotifier;
        _signalRService = signalRService;
        _projectSnapshotCache = projectSnapshotCache;
        
        NavigateToProjectCommand = new RelayCommand(NavigateToProject);
        NavigateToAllProjectsCommand = new RelayCommand(_ => NavigateToAllProjects());

        // Подписываемся на события обновления проектов
        _projectUpdateNotifier.ProjectAdded += OnProjectAdded;
        _projectUpdateNotifier.ProjectDeleted += OnProjectDeleted;
        _projectUpdateNotifier.ProjectUpdated += OnProjectUpdated;

        _signalRService.OnProjectMemberAdded += OnProjectMemberAddedRemote;
        _signalRService.OnProjectMemberRemoved += OnProjectMemberRemovedRemote;

        // Не загружаем проекты при создании - только по требованию
    }

    /// <summary>
    /// The dispatcher call runs synchronously on the UI thread, because the bound collection must
    /// be changed there. The cache is upserted even when the project is not in the list, for
    /// example before the first load. For an 80-character description the item gets the first 50
    /// characters plus "...", which is 53 characters.
    /// </summary>
    private void OnProjectUpdated(ProjectModel updatedProject)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var navItem = Projects.FirstOrDefault(p => p.Id == updatedProject.Id);
            if (navItem != null)
            {
                navItem.Name = updatedProject.Name;
                navItem.Description = updatedProject.Description?.Length > 50 
                    ? updatedProject.Description.Substring(0, 50) + "..." 
                    : updatedProject.Description ?? "";
            }
        });

        _projectSnapshotCache.UpsertProject(updatedProject);
    }

    /// <summary>
    /// Skips a project already in the list by Id, so duplicate add events leave only one entry.
    /// </summary>
    private void OnProjectAdded(ProjectModel newProject)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            if (Projects.Any(p => p.Id == newProject.Id))
                return;

            var navItem = new ProjectNavigationItem
            {
                Id = newProject.Id,
                Name = newProject.Name,
                Description = newProject.Description?.Length > 50 
                    ? newProject.Description.Substring(0, 50) + "..." 
                    : newProject.Description ?? ""
            };
            
            // Добавляем в начало списка
            Projects.Insert(0, navItem);
        });

        _projectSnapshotCache.UpsertProject(newProject);
    }

    private void OnProjectDeleted(Guid projectId)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var projectToRemove = Projects.FirstOrDefault(p => p.Id == projectId);
            if (projectToRemove != null)
            {
                Projects.Remove(projectToRemove);
            }
        });

        _projectSnapshotCache.RemoveProject(projectId);
    }

    /// <summary>
    /// Inserts a placeholder item at once, using a fixed name when none is given. The forced reload
    /// that follows then replaces the whole list with fresh data from the service.
    /// </summary>
    private void OnProjectMemberAddedRemote(Guid projectId, string? projectName, string? projectDescription)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            if (Projects.Any(p => p.Id == projectId))
                return;

            Projects.Insert(0, new ProjectNavigationItem
            {
                Id = projectId,
                Name = string.IsNullOrWhiteSpace(projectName) ? "Новый проект" : projectName,
                Description = projectDescription?.Length > 50
                    ? projectDescription.Substring(0, 50) + "..."
                    : projectDescription ?? string.Empty
            });
        });

        _ = ForceReloadProjectsAsync();
    }

    /// <summary>
    /// Removes the item and drops the project from the cache, like a local delete. A missing Id
    /// leaves the list unchanged.
    /// </summary>
    private void OnProjectMemberRemovedRemote(Guid projectId)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var itemToRemove = Projects.FirstOrDefault(p => p.Id == projectId);
            if (itemToRemove != null)
            {
                Projects.Remove(itemToRemove);
            }
        });

        _projectSnapshotCache.RemoveProject(projectId);
    }

    /// <summary>
    /// Invalidates the cache first, so GetOrLoadProjectsAsync fetches from the service instead of
    /// returning stale snapshots. It does not set _projectsLoaded.
    /// </summary>
    private async Task ForceReloadProjectsAsync()
    {
        if (IsProjectsLoading)
        {
            _pendingReload = true;
            return;
        }

        IsProjectsLoading = true;

        try
        {
            _projectSnapshotCache.Invalidate();
            var snapshots = await _projectSnapshotCache.GetOrLoadProjectsAsync(_projectService.GetProjectsAsync);

            // A null result keeps the current list instead of clearing it.
            if (snapshots != null)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Projects.Clear();
                    foreach (var snapshot in snapshots)
                    {
                        Projects.Add(new ProjectNavigationItem
                        {
                            Id = snapshot.Id,
                            Name = snapshot.Name,
                            Description = snapshot.Description?.Length > 50
                                ? snapshot.Description.Substring(0, 50) + "..."
                                : snapshot.Description ?? ""
                        });
                    }
                });
            }
        }
        catch (Exception)
        {
            // Ошибка загрузки списка проектов в навигации - молча игнорируем
        }
        finally
        {
            IsProjectsLoading = false;

            // IsProjectsLoading is already false here, so the rerun really loads. If the flag were
            // still set, the rerun would only set _pendingReload again and return.
            if (_pendingReload)
            {
                _pendingReload = false;
                _ = ForceReloadProjectsAsync();
            }
        }
    }

    /// <summary>
    /// On a cache hit the list fills without awaiting. Otherwise the cache loads through the
    /// project service, and the list is rebuilt on the dispatcher. If loading throws, the list is
    /// left as it was and _projectsLoaded stays false.
    /// </summary>
    private async Task LoadProjectsAsync()
    {
        // A completed load counts as loaded; later changes arrive through events, not
        // through this method.
        if (_projectsLoaded || IsProjectsLoading)
            return;

        IsProjectsLoading = true;
        
        try
        {
            if (_projectSnapshotCache.TryGetProjects(out var cachedSnapshots))
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Projects.Clear();
                    foreach (var snapshot in cachedSnapshots)
                    {
                        Projects.Add(new ProjectNavigationItem
                        {
                            Id = snapshot.Id,
                            Name = snapshot.Name,
                            Description = snapshot.Description?.Length > 50 
                                ? snapshot.Description.Substring(0, 50) + "..." 
                                : snapshot.Description ?? ""
                        });
                    }
                });

                _projectsLoaded = true;
                return;
            }

            var snapshots = await _projectSnapshotCache.GetOrLoadProjectsAsync(_projectService.GetProjectsAsync);
            
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Projects.Clear();
                foreach (var snapshot in snapshots)
                {
                    Projects.Add(new ProjectNavigationItem
                    {
                        Id = snapshot.Id,
                        Name = snapshot.Name,
                        Description = snapshot.Description?.Length > 50 
                            ? snapshot.Description.Substring(0, 50) + "..." 
                            : snapshot.Description ?? ""
                    });
                }
            });

            _projectsLoaded = true;
        }
        catch (Exception)
        {
            // Ошибка загрузки списка проектов в навигации - молча игнорируем
        }
        finally
        {
            IsProjectsLoading = false;
        }
    }

    /// <summary>
    /// Does nothing unless the parameter is a ProjectNavigationItem. The current detail view's tab
    /// is read before navigating, because navigating replaces CurrentViewModel. Applying it to the
    /// new detail view keeps the user on the same tab when switching projects.
    /// </summary>
    private void NavigateToProject(object parameter)
    {
        if (parameter is ProjectNavigationItem project)
        {
            // Сохраняем текущий выбранный таб
            int currentTabIndex = 3; // По умолчанию - вкладка "Проект"
            if (_navigationService.CurrentViewModel is ProjectDetailViewModel currentDetailVM)
            {
                currentTabIndex = currentDetailVM.SelectedTabIndex;
            }
            
            // Уведомляем о выборе (для закрытия списка)
            ProjectSelected?.Invoke(project.Name);
            
            // Переходим к проекту
            _navigationService.NavigateToProjectDetail(project.Id, project.Name, project.Description);
            
            // Восстанавливаем выбранный таб
            if (_navigationService.CurrentViewModel is ProjectDetailViewModel newDetailVM)
            {
                newDetailVM.SelectedTabIndex = currentTabIndex;
            }
        }
    }

    private void NavigateToAllProjects()
    {
        // Переходим к списку проектов, только если мы не на этой странице
        if (_navigationService.CurrentViewModel is ProjectsViewModel)
        {
            return;
        }

        _navigationService.NavigateTo<ProjectsViewModel>();
    }
}

/// <summary>
/// Bindable entry: its setters notify, so OnProjectUpdated can change Name and Description in place
/// without replacing the item.
/// </summary>
public class ProjectNavigationItem : ViewModelBase
{
    private string _name = "";
    private string _description = "";
    private Guid _id;
    
    public Guid Id
    {
        get => _id;
        set => SetProperty(ref _id, value);
    }
    
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }
    
    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }
}
