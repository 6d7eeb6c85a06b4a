/*
 * Drives a dialog for picking a file from a project's folder tree, either to attach it to an
 * existing task or to select it for a new task or a chat message. An Initialize method sets the
 * mode and ids, then LoadProjectFilesAsync finds the project, builds a root node with one level of
 * subfolders and lists the root's files. Selecting a folder node fetches that folder, adds its
 * subfolders on first visit and replaces CurrentFiles. AttachCommand calls the task service only
 * when a task id is set; otherwise it just closes the dialog with true.
 */
using BrameLor.Wpf.Models;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Services.TimeTracking;
using BrameLor.Wpf.ViewModels.Projects.Files;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace BrameLor.Wpf.ViewModels.Tasks;

public class AttachFileToTaskViewModel : ViewModelBase
{
    private readonly IFileService _fileService;
    private readonly ITaskService _taskService;
    private readonly IProjectService _projectService;
    private readonly ISnackbarMessageQueue _snackbarMessageQueue;
    private readonly IFileNameTaskLookupCache _lookupCache;
    /// <summary>
    /// Guid.Empty means there is no existing task; AttachFileAsync then closes the dialog instead
    /// of calling the task service.
    /// </summary>
    private Guid _taskId;
    private Guid _projectId;
    private PickProjectFileDialogMode _dialogMode;

    public PickProjectFileDialogMode DialogMode
    {
        get => _dialogMode;
        private set
        {
            // When the mode changes, the three properties derived from it are re-announced so the
            // title, button label and option fields refresh.
            if (SetProperty(ref _dialogMode, value))
            {
                OnPropertyChanged(nameof(ShowTaskAttachmentOptions));
                OnPropertyChanged(nameof(DialogTitle));
                OnPropertyChanged(nameof(PrimaryActionLabel));
            }
        }
    }

    /// <summary>
    /// Attachment type, description and required flag matter only when attaching to an existing
    /// task, since only that path sends them to the service.
    /// </summary>
    public bool ShowTaskAttachmentOptions => DialogMode == PickProjectFileDialogMode.AttachToExistingTask;

    public string DialogTitle => DialogMode switch
    {
        PickProjectFileDialogMode.SelectForNewTask => "Прикрепить файл к новой задаче",
        PickProjectFileDialogMode.SelectForChat => "Файл для сообщения в обсуждении",
        _ => "Прикрепить файл к задаче"
    };

    public string PrimaryActionLabel => DialogMode == PickProjectFileDialogMode.SelectForChat ? "Выбрать" : "Прикрепить";
    private bool _isLoading;
    private string? _errorMessage;
    private string _selectedFolderPath = "";
    private ObservableCollection<FolderTreeNode> _folderTree = new ObservableCollection<FolderTreeNode>();
    private ObservableCollection<FileItemViewModel> _currentFiles = new ObservableCollection<FileItemViewModel>();
    private FileItemViewModel? _selectedFile;
    private string _attachmentType = "Attachment";
    private string? _description;
    private bool _isRequired = false;

    public AttachFileToTaskViewModel(IFileService fileService, ITaskService taskService, IProjectService projectService, ISnackbarMessageQueue snackbarMessageQueue, IFileNameTaskLookupCache lookupCache)
    {
        _fileService = fileService;
        _taskService = taskService;
        _projectService = projectService;
        _snackbarMessageQueue = snackbarMessageQueue;
        _lookupCache = lookupCache;

        // CanAttach needs a selected file and no load in progress; the SelectedFile setter raises
        // the re-check.
        AttachCommand = new AsyncRelayCommand(AttachFileAsync, CanAttach);
        CancelCommand = new RelayCommand(_ => Cancel());
    }

    public async Task InitializeAsync(Guid taskId, Guid projectId)
    {
        // Example: Guid.Empty gives SelectForNewTask, any other id gives AttachToExistingTask. The
        // mode is set before loading so the title is already right while files load.
        DialogMode = taskId == Guid.Empty
            ? PickProjectFileDialogMode.SelectForNewTask
            : PickProjectFileDialogMode.AttachToExistingTask;
        _taskId = taskId;
        _projectId = projectId;

        await LoadProjectFilesAsync();
    }

    public async Task InitializeForChatAsync(Guid projectId)
    {
        DialogMode = PickProjectFileDialogMode.SelectForChat;
        // Chat mode always clears the task id, so attaching there only closes the dialog.
        _taskId = Guid.Empty;
        _projectId = projectId;

        await LoadProjectFilesAsync();
    }

    private async Task LoadProjectFilesAsync()
    {
        IsLoading = true;
        ErrorMessage = null;

        try
        {
            var projects = await _projectService.GetProjectsAsync();
            // All projects are fetched and matched by id; a null list or no match ends with the
            // error message, and the finally block still clears IsLoading.
            var project = projects?.FirstOrDefault(p => p.Id == _projectId);
            
            if (project == null)
            {
                ErrorMessage = "Проект не найден.";
                return;
            }

            // Устанавливаем путь к проекту (предполагаем, что проекты в корне)
            var projectPath = $"/{project.Name}";
            var tree = await _fileService.GetFileTreeAsync(projectPath);

            // Both lists are emptied in place before rebuilding, so a repeated initialization does
            // not stack a second root.
            FolderTree.Clear();
            CurrentFiles.Clear();

            if (tree != null)
            {
                // Создаём узел для корня проекта
                var rootNode = new FolderTreeNode
                {
                    Name = project.Name,
                    Path = projectPath,
                    IsExpanded = true,
                    IsSelected = true
                };

                // Добавляем папки
                foreach (var folder in tree.Folders.OrderBy(f => f.Name))
                {
                    // Only the first level of subfolders is filled here; deeper levels are added
                    // when a folder is selected.
                    rootNode.Children.Add(new FolderTreeNode
                    {
                        Name = folder.Name,
                        Path = folder.Path
                    });
                }

                // The root is created already selected before the handlers are attached, so no
                // selection event fires for it and its files are loaded directly below.
                FolderTree.Add(rootNode);

                // Подписываемся на изменение выбора папки
                SubscribeToFolderSelection(rootNode);

                // Загружаем файлы из корня проекта
                await LoadFolderFilesAsync(projectPath, tree);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Ошибка загрузки файлов проекта: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void SubscribeToFolderSelection(FolderTreeNode node)
    {
        // The handler reacts only when IsSelected becomes true; deselection is ignored. Errors are
        // caught inside OnFolderSelectedAsync, so none escape this async handler.
        node.PropertyChanged += async (s, e) =>
        {
            if (e.PropertyName == nameof(FolderTreeNode.IsSelected) && node.IsSelected)
            {
                await OnFolderSelectedAsync(node);
            }
        };

        foreach (var child in node.Children)
        {
            // Existing children are subscribed recursively; nodes added later are subscribed where
            // they are created.
            SubscribeToFolderSelection(child);
        }
    }

    private async Task OnFolderSelectedAsync(FolderTreeNode folder)
    {
        try
        {
            IsLoading = true;
            // The path is updated before the fetch, so it shows the chosen folder even if the
            // fetch returns null or throws.
            SelectedFolderPath = folder.Path;
            
            var tree = await _fileService.GetFileTreeAsync(folder.Path);
            // A null tree leaves the previous file list in place.
            if (tree == null) return;

            // Если папка пустая (не загружены дочерние), добавляем подпапки
            if (!folder.Children.Any())
            {
                foreach (var childFolder in tree.Folders.OrderBy(f => f.Name))
                {
                    var childNode = new FolderTreeNode
                    {
                        Name = childFolder.Name,
                        Path = childFolder.Path
                    };
                    // Children are added only when the node has none, so selecting the same folder
                    // again does not duplicate them; a folder with no subfolders is fetched again
                    // each time and gains nothing.
                    folder.Children.Add(childNode);
                    SubscribeToFolderSelection(childNode);
                }
            }

            await LoadFolderFilesAsync(folder.Path, tree);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Ошибка загрузки папки: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task, rebuilding CurrentFiles from the tree's
    /// files sorted by name.
    /// </summary>
    private Task LoadFolderFilesAsync(string folderPath, DirectoryTreeDto tree)
    {
        CurrentFiles.Clear();
        
        foreach (var file in tree.Files.OrderBy(f => f.Name))
        {
            // Добавляем только файлы (не папки)
            if (file.Id.HasValue && !file.IsDirectory)
            {
                CurrentFiles.Add(new FileItemViewModel
                {
                    Id = file.Id,
                    Name = file.Name,
                    Path = file.Path,
                    IsDirectory = false,
                    Size = file.Size,
                    CreatedAt = file.CreatedAt,
                    LastModifiedAt = file.LastModifiedAt
                });
            }
        }

        // Проверяем, есть ли файлы
        if (CurrentFiles.Count == 0)
        {
            // An empty folder is reported through ErrorMessage, and a non-empty one clears any
            // earlier error.
            ErrorMessage = "В выбранной папке нет файлов.";
        }
        else
        {
            ErrorMessage = null;
        }

        return Task.CompletedTask;
    }

    private async Task AttachFileAsync()
    {
        if (SelectedFile == null) return;

        IsLoading = true;
        ErrorMessage = null;

        try
        {
            // The listing already skips entries without an id, but this check keeps the Value
            // access below from failing.
            if (SelectedFile.Id is null)
            {
                ErrorMessage = "Выбранный файл не имеет идентификатора.";
                return;
            }

            if (_taskId == Guid.Empty)
            {
                // With no task id, as for a new task or chat, the dialog closes with true without
                // calling the task service.
                DialogHost.CloseDialogCommand.Execute(true);
                return;
            }

            // The chosen type, description and required flag are sent together with the file id.
            var success = await _taskService.AttachFileToTaskAsync(_taskId, SelectedFile.Id.Value, AttachmentType, Description, IsRequired);
            if (success)
            {
                _snackbarMessageQueue.Enqueue(new NotificationMessage($"Файл '{SelectedFile.Name}' успешно прикреплен к задаче.", NotificationType.Success));
                // The dialog closes only on success; a false result keeps it open with an inline
                // error.
                DialogHost.CloseDialogCommand.Execute(true);
            }
            else
            {
                ErrorMessage = "Не удалось прикрепить файл к задаче.";
            }
        }
        catch (InvalidOperationException invEx)
        {
            // An InvalidOperationException's message goes to the snackbar alone and leaves
            // ErrorMessage empty; any other exception sets both an inline error and a generic
            // snackbar.
            _snackbarMessageQueue.Enqueue(new NotificationMessage(invEx.Message, NotificationType.Error));
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Ошибка при прикреплении файла: {ex.Message}";
            _snackbarMessageQueue.Enqueue(new NotificationMessage("Произошла непредвиденная ошибка при прикреплении файла.", NotificationType.Error));
        }
        finally
        {
            IsLoading = false;
        }
    }

    private bool CanAttach()
    {
        return SelectedFile != null && !IsLoading;
    }

    private void Cancel()
    {
        // Closes with false, unlike the true passed after an attach or a selection.
        DialogHost.CloseDialogCommand.Execute(false);
    }

    public ICommand AttachCommand { get; }
    public ICommand CancelCommand { get; }
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }
    public string? ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }
    public ObservableCollection<FolderTreeNode> FolderTree
    {
        get => _folderTree;
        set => SetProperty(ref _folderTree, value);
    }
    public ObservableCollection<FileItemViewModel> CurrentFiles
    {
        get => _currentFiles;
        set => SetProperty(ref _currentFiles, value);
    }
    public string SelectedFolderPath
    {
        get => _selectedFolderPath;
        set => SetProperty(ref _selectedFolderPath, value);
    }
    public FileItemViewModel? SelectedFile
    {
        get => _selectedFile;
        set
        {
            if (SetProperty(ref _selectedFile, value))
            {
                (AttachCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }
    public string AttachmentType
    {
        get => _attachmentType;
        set => SetProperty(ref _attachmentType, value);
    }
    public string[] AttachmentTypes { get; } = new[] { "Attachment", "Reference", "Result", "Draft", "Final" };
    
    public string? Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }
    
    public bool IsRequired
    {
        get => _isRequired;
        set => SetProperty(ref _isRequired, value);
    }
}
