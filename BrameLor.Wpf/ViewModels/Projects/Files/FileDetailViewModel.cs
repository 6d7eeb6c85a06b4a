/*
 * Backs the detail panel of the project files page. A selected item goes to LoadFileDetailsAsync,
 * which copies its metadata into bindable properties. For a folder it then counts the folder's
 * contents; for a file it sets the preview state and loads related tasks, related projects and
 * version history at the same time. The folder, relations and history loaders store results only
 * while the selected path still matches, so late replies for an earlier selection are dropped.
 * History rows feed two commands on an async RelayCommand: one opens a downloaded version with the
 * shell, the other shows a diff against the version before it.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using BrameLor.Application.Tasks.Common;
using BrameLor.Application.Projects.Common;
using BrameLor.Wpf.Services;
using Microsoft.Extensions.Logging;
using System.Windows.Input;

namespace BrameLor.Wpf.ViewModels.Projects.Files;

/// <summary>
/// Item of file version history for DataGrid.
/// </summary>
public class FileHistoryItemDto
{
    /// <summary>
    /// Version number shown in the history grid; CompareWithPreviousAsync treats Version - 1 as the
    /// preceding version.
    /// </summary>
    public int Version { get; set; }
    public string Author { get; set; } = "";
    public DateTime ModifiedDate { get; set; }
    public string Action { get; set; } = "";
    public long FileSize { get; set; }

    // Version API fields
    public Guid VersionId { get; set; }
    public string? Hash { get; set; }
    public bool IsMajorVersion { get; set; }
    public string? ChangeDescription { get; set; }
    /// <summary>
    /// Set when the version number is 1, or for the single metadata fallback row;
    /// CompareWithPreviousAsync returns early for such rows because there is nothing earlier to
    /// compare.
    /// </summary>
    public bool IsFirstVersion { get; set; }

    /// <summary>
    /// Chooses the largest unit below which the size falls, dividing by powers of 1024: 512 gives
    /// "512 B", 1536 gives "1.5 KB", 3145728 gives "3.0 MB". Only gigabytes get two decimals.
    /// </summary>
    public string FormattedSize => FileSize < 1024 ? $"{FileSize} B" :
                                  FileSize < 1024 * 1024 ? $"{FileSize / 1024.0:F1} KB" :
                                  FileSize < 1024 * 1024 * 1024 ? $"{FileSize / (1024.0 * 1024):F1} MB" :
                                  $"{FileSize / (1024.0 * 1024 * 1024):F2} GB";

    /// <summary>
    /// Formats day.month.year hours:minutes after passing ModifiedDate through the shared
    /// UTC-to-local helper; the diff window labels are built from this text.
    /// </summary>
    public string FormattedDate => Helpers.UtcDisplayTime.ToLocal(ModifiedDate).ToString("dd.MM.yyyy HH:mm");
}

/// <summary>
/// Generic relay command with async execution.
/// </summary>
public class RelayCommand<T> : ICommand
{
    /// <summary>
    /// Callback awaited by Execute; its Task decides how long the command counts as busy.
    /// </summary>
    private readonly Func<T, Task> _executeAsync;
    /// <summary>
    /// Optional predicate; when null, CanExecute relies on the busy flag alone.
    /// </summary>
    private readonly Func<T, bool>? _canExecute;
    /// <summary>
    /// True while an execution is in flight; it blocks a second run and disables bound controls
    /// until the first finishes.
    /// </summary>
    private bool _isExecuting;

    public RelayCommand(Func<T, Task> executeAsync, Func<T, bool>? canExecute = null)
    {
        _executeAsync = executeAsync;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        // Forwards subscriptions to WPF's CommandManager, so bound controls re-query CanExecute on
        // its global requery signal rather than on an event raised by this command.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// The parameter is cast straight to T before the predicate runs; for a reference T a null
    /// parameter passes through as null.
    /// </summary>
    public bool CanExecute(object? parameter) => !_isExecuting && (_canExecute?.Invoke((T)parameter!) ?? true);

    /// <summary>
    /// Execute is async void, as ICommand requires, so an exception from the callback cannot be
    /// awaited by the caller. Both callbacks used in this file catch their own errors.
    /// </summary>
    public async void Execute(object? parameter)
    {
        // Re-entry guard for calls that arrive while an earlier run is still awaiting.
        if (_isExecuting) return;

        _isExecuting = true;
        // Asks WPF to re-query CanExecute at once, so buttons bound to this command turn disabled
        // while it runs.
        CommandManager.InvalidateRequerySuggested();

        try
        {
            await _executeAsync((T)parameter!);
        }
        finally
        {
            // Runs in finally, so the command is usable again even when the callback throws.
            _isExecuting = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}

/// <summary>
/// ViewModel for the detail panel in Projects\Files page.
/// Displays detailed information about the selected file.
/// </summary>
public class FileDetailViewModel : ViewModelBase
{
    private readonly IFileService _fileService;
    private readonly IFileDiffService _fileDiffService;
    private readonly ILogger<FileDetailViewModel> _logger;
    private FileItemViewModel? _currentFile;
    private string _fileName = "";
    private string _fileSize = "";
    private DateTime? _createdDate;
    private DateTime? _modifiedDate;
    private string _createdBy = "";
    private ObservableCollection<TaskDto> _relatedTasks = new();
    private ObservableCollection<ProjectDto> _relatedProjects = new();
    private ObservableCollection<FileHistoryItemDto> _fileHistory = new();
    private bool _canPreview;
    private PreviewType _previewType;
    private object? _previewContent;
    private bool _isLocked;
    private string? _lockedBy;
    private int? _currentVersion;
    private bool _isLoadingPreview;
    private bool _isLoadingRelations;
    private string? _previewErrorMessage;

    public FileDetailViewModel(IFileService fileService, IFileDiffService fileDiffService, ILogger<FileDetailViewModel> logger)
    {
        _fileService = fileService;
        _fileDiffService = fileDiffService;
        _logger = logger;

        // Each command wraps a private async method. The history row is the command parameter, so
        // the XAML binding must pass a FileHistoryItemDto.
        OpenVersionCommand = new RelayCommand<FileHistoryItemDto>(async item => await OpenVersionAsync(item));
        CompareVersionCommand = new RelayCommand<FileHistoryItemDto>(async item => await CompareWithPreviousAsync(item));
    }

    /// <summary>
    /// Currently selected file.
    /// </summary>
    public FileItemViewModel? CurrentFile
    {
        get => _currentFile;
        private set => SetProperty(ref _currentFile, value);
    }

    /// <summary>
    /// File name.
    /// </summary>
    public string FileName
    {
        get => _fileName;
        private set => SetProperty(ref _fileName, value);
    }

    /// <summary>
    /// Formatted file size.
    /// </summary>
    public string FileSize
    {
        get => _fileSize;
        private set => SetProperty(ref _fileSize, value);
    }

    /// <summary>
    /// File creation date.
    /// </summary>
    public DateTime? CreatedDate
    {
        get => _createdDate;
        private set => SetProperty(ref _createdDate, value);
    }

    /// <summary>
    /// Last modification date.
    /// </summary>
    public DateTime? ModifiedDate
    {
        get => _modifiedDate;
        private set => SetProperty(ref _modifiedDate, value);
    }

    /// <summary>
    /// Who created the file.
    /// </summary>
    public string CreatedBy
    {
        get => _createdBy;
        private set => SetProperty(ref _createdBy, value);
    }

    /// <summary>
    /// Whether the file is locked.
    /// </summary>
    public bool IsLocked
    {
        get => _isLocked;
        // Internal setter, so other code in the assembly can update lock state without reloading
        // all the details.
        internal set => SetProperty(ref _isLocked, value);
    }

    /// <summary>
    /// Full name of the user who locked the file.
    /// </summary>
    public string? LockedBy
    {
        get => _lockedBy;
        internal set => SetProperty(ref _lockedBy, value);
    }

    /// <summary>
    /// Current file version.
    /// </summary>
    public int? CurrentVersion
    {
        get => _currentVersion;
        private set => SetProperty(ref _currentVersion, value);
    }

    /// <summary>
    /// Whether preview is available.
    /// </summary>
    public bool CanPreview
    {
        get => _canPreview;
        private set => SetProperty(ref _canPreview, value);
    }

    /// <summary>
    /// Preview type.
    /// </summary>
    public PreviewType PreviewType
    {
        get => _previewType;
        private set => SetProperty(ref _previewType, value);
    }

    /// <summary>
    /// Preview content.
    /// </summary>
    public object? PreviewContent
    {
        get => _previewContent;
        private set => SetProperty(ref _previewContent, value);
    }

    /// <summary>
    /// Preview loading indicator.
    /// </summary>
    public bool IsLoadingPreview
    {
        get => _isLoadingPreview;
        private set => SetProperty(ref _isLoadingPreview, value);
    }

    /// <summary>
    /// Preview error message (empty if no error).
    /// </summary>
    public string? PreviewErrorMessage
    {
        get => _previewErrorMessage;
        private set => SetProperty(ref _previewErrorMessage, value);
    }

    /// <summary>
    /// Relations loading indicator.
    /// </summary>
    public bool IsLoadingRelations
    {
        get => _isLoadingRelations;
        private set => SetProperty(ref _isLoadingRelations, value);
    }

    #region Per-file relations (tasks and projects)

    /// <summary>
    /// Tasks related to the file.
    /// </summary>
    public ObservableCollection<TaskDto> RelatedTasks
    {
        get => _relatedTasks;
        private set => SetProperty(ref _relatedTasks, value);
    }

    /// <summary>
    /// Projects related to the file.
    /// </summary>
    public ObservableCollection<ProjectDto> RelatedProjects
    {
        get => _relatedProjects;
        private set => SetProperty(ref _relatedProjects, value);
    }

    /// <summary>
    /// Whether there are any related tasks.
    /// </summary>
    public bool HasRelatedTasks => RelatedTasks.Count > 0;

    /// <summary>
    /// Whether there are any related projects.
    /// </summary>
    public bool HasRelatedProjects => RelatedProjects.Count > 0;

    #endregion

    #region File history

    /// <summary>
    /// History/list of file versions.
    /// </summary>
    public ObservableCollection<FileHistoryItemDto> FileHistory
    {
        get => _fileHistory;
        private set => SetProperty(ref _fileHistory, value);
    }

    /// <summary>
    /// Whether there is file history.
    /// </summary>
    public bool HasFileHistory => FileHistory.Count > 0;

    /// <summary>
    /// Command to open a file version in the system.
    /// </summary>
    public ICommand OpenVersionCommand { get; }

    /// <summary>
    /// Command to compare a version with the previous one.
    /// </summary>
    public ICommand CompareVersionCommand { get; }

    #endregion

    #region Details Panel Title

    /// <summary>
    /// Panel title depending on whether the selected item is a file or folder.
    /// </summary>
    public string DetailsPanelTitle => _currentFile?.IsDirectory ?? false ? "Детали папки" : "Детали файла";

    #endregion

    /// <summary>
    /// Loads information about the selected file.
    /// </summary>
    public async Task LoadFileDetailsAsync(FileItemViewModel? file)
    {
        // Top-level guard: the three loaders each catch their own exceptions, so this catch mainly
        // sees failures from the synchronous property copying and from the folder branch, shown
        // through PreviewErrorMessage.
        try
        {
            if (file == null)
            {
                // A null selection resets every property and collection instead of keeping the
                // previous item's details.
                ClearDetails();
                return;
            }

            _logger.LogDebug("Загрузка деталей: {FileName}, isDirectory={IsDir}", file.Name, file.IsDirectory);
            // CurrentFile is set first because the loaders compare their path against _currentFile
            // when they finish.
            CurrentFile = file;
            OnPropertyChanged(nameof(DetailsPanelTitle));
            FileName = file.Name;
            // Folders start with an empty size string; LoadFolderContentsInfoAsync later replaces
            // it with a folder and file count.
            FileSize = file.IsDirectory ? "" : file.FormattedSize;
            CreatedDate = Helpers.UtcDisplayTime.ToLocal(file.CreatedAt);
            ModifiedDate = Helpers.UtcDisplayTime.ToLocal(file.LastModifiedAt);
            IsLocked = file.IsLocked;
            LockedBy = file.LockedBy;
            CurrentVersion = file.CurrentVersion;

            // Folders get no preview, relations or history; the preview fields are reset here so a
            // preview from a previously selected file is not left showing.
            if (file.IsDirectory)
            {
                // Folder details — name, content summary
                CanPreview = false;
                PreviewType = PreviewType.None;
                PreviewContent = null;
                PreviewErrorMessage = null;
                IsLoadingPreview = false;

                await LoadFolderContentsInfoAsync(file);
            }
            else
            {
                CanPreview = DetermineCanPreview(file);

                // Загружаем предпросмотр и связи, история параллельно
                var previewTask = CanPreview ? LoadPreviewAsync(file) : Task.CompletedTask;
                var relationsTask = LoadRelationsAsync(file.Path);
                var historyTask = LoadFileHistoryAsync(file.Path);

                await Task.WhenAll(previewTask, relationsTask, historyTask);
            }

            _logger.LogInformation("Детали загружены: {FileName}", file.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при загрузке деталей: {FileName}", file?.Name);
            PreviewErrorMessage = $"Ошибка загрузки: {ex.Message}";
        }
    }

    /// <summary>
    /// Gets folder content summary (file count, folder count) via GetFileTreeAsync.
    /// </summary>
    private async Task LoadFolderContentsInfoAsync(FileItemViewModel folder)
    {
        try
        {
            // Requests the tree under the folder's path and reads only the counts of its direct
            // Files and Folders lists, each taken as zero when null.
            var tree = await _fileService.GetFileTreeAsync(folder.Path);
            // Drops the result if another item was selected while the tree request was pending.
            if (_currentFile?.Path != folder.Path) return;
            int fileCount = tree.Files?.Count ?? 0;
            int folderCount = tree.Folders?.Count ?? 0;
            // For example, 2 subfolders and 5 files show as "2 папок, 5 файлов" in the size field.
            FileSize = $"{folderCount} папок, {fileCount} файлов";
            // No RelatedTasks/RelatedProjects/FileHistory for folders — clear lists
            RelatedTasks = new ObservableCollection<TaskDto>();
            RelatedProjects = new ObservableCollection<ProjectDto>();
            FileHistory = new ObservableCollection<FileHistoryItemDto>();
            // The Has* properties are computed from Count on the new collections, so their notices
            // are raised here by hand.
            OnPropertyChanged(nameof(HasRelatedTasks));
            OnPropertyChanged(nameof(HasRelatedProjects));
            OnPropertyChanged(nameof(HasFileHistory));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось загрузить содержимое папки: {Path}", folder.Path);
            // On failure the size text is cleared only if this folder is still selected, so a
            // newer selection's value is not overwritten.
            if (_currentFile?.Path != folder.Path) return;
            FileSize = "";
        }
    }

    /// <summary>
    /// Determines whether preview is possible for the file.
    /// </summary>
    private bool DetermineCanPreview(FileItemViewModel file)
    {
        // Uses the same four type flags that LoadPreviewAsync checks; a file with none of them
        // skips the preview load entirely.
        return file.IsImage || file.IsTextFile || file.IsPdf || file.IsOfficeDocument;
    }

    /// <summary>
    /// Loads preview content.
    /// </summary>
    private async Task LoadPreviewAsync(FileItemViewModel file)
    {
        try
        {
            // The busy flag is raised before the type checks and lowered in finally, so it cannot
            // stay on after an exception.
            IsLoadingPreview = true;
            PreviewErrorMessage = null;

            _logger.LogDebug("Загрузка предпросмотра: {FileName}", file.Name);

            // Determine preview type
            if (file.IsImage)
            {
                PreviewType = PreviewType.Image;
            }
            else if (file.IsTextFile)
            {
                PreviewType = PreviewType.Text;
            }
            else if (file.IsPdf)
            {
                PreviewType = PreviewType.Pdf;
            }
            else if (file.IsOfficeDocument)
            {
                PreviewType = PreviewType.Office;
            }

            // PreviewContent is set to a text message naming the file, whatever the preview type.
            PreviewContent = $"Предпросмотр для {file.Name}\n(в разработке)";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка загрузки предпросмотра: {FileName}", file.Name);
            PreviewErrorMessage = $"Не удалось загрузить предпросмотр: {ex.Message}";
            // On failure the preview type and content are reset together, so the view is not left
            // with a type but no content.
            PreviewType = PreviewType.None;
            PreviewContent = null;
        }
        finally
        {
            IsLoadingPreview = false;
        }
    }

    /// <summary>
    /// Loads related entities (tasks, projects) for the file.
    /// </summary>
    private async Task LoadRelationsAsync(string virtualPath)
    {
        try
        {
            // Set before the two requests start and cleared in finally, whether they succeed or
            // fail.
            IsLoadingRelations = true;
            _logger.LogDebug("Загрузка связей для файла: {VirtualPath}", virtualPath);

            // Загружаем задачи и проекты параллельно
            var tasksTask = _fileService.GetRelatedTasksAsync(virtualPath);
            var projectsTask = _fileService.GetRelatedProjectsAsync(virtualPath);

            // Both requests run at once. After WhenAll, the later awaits only read results that
            // are already there.
            await Task.WhenAll(tasksTask, projectsTask);
            // Stale-result check: if the selection moved to another path while the requests ran,
            // nothing is written.
            if (_currentFile?.Path != virtualPath) return;

            var tasks = await tasksTask;
            // New collections replace the old ones rather than being filled in place, so bindings
            // see one property change per list instead of one per item.
            RelatedTasks = new ObservableCollection<TaskDto>(tasks);

            var projects = await projectsTask;
            RelatedProjects = new ObservableCollection<ProjectDto>(projects);

            OnPropertyChanged(nameof(HasRelatedTasks));
            OnPropertyChanged(nameof(HasRelatedProjects));

            _logger.LogInformation("Загружено связей: {TaskCount} задач, {ProjectCount} проектов", RelatedTasks.Count, RelatedProjects.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при загрузке связей файла: {VirtualPath}", virtualPath);
            // The lists are emptied on error only while this path is still selected, so a failure
            // for an old selection does not wipe a newer one's relations.
            if (_currentFile?.Path != virtualPath) return;
            RelatedTasks = new ObservableCollection<TaskDto>();
            RelatedProjects = new ObservableCollection<ProjectDto>();
        }
        finally
        {
            IsLoadingRelations = false;
        }
    }

    /// <summary>
    /// Loads the file's version history via API.
    /// </summary>
    private async Task LoadFileHistoryAsync(string virtualPath)
    {
        try
        {
            _logger.LogDebug("Загрузка истории файла через API: {VirtualPath}", virtualPath);

            // Version history comes from the file service; the mapping below keeps the order in
            // which the service returns the versions.
            var versions = await _fileService.GetFileVersionsAsync(virtualPath);
            // Ignores the reply if a different item was selected while the versions request was
            // pending.
            if (_currentFile?.Path != virtualPath) return;

            // Map version DTOs to UI model
            if (versions.Count > 0)
            {
                // Each version becomes one grid row. A missing author shows as "Неизвестный".
                // Version 1 is labelled "Создан" and marked as the first version; every other
                // version is labelled "Изменён".
                var historyItems = versions.Select(v => new FileHistoryItemDto
                {
                    VersionId = v.Id,
                    Version = v.VersionNumber,
                    Author = v.CreatedBy ?? "Неизвестный",
                    ModifiedDate = Helpers.UtcDisplayTime.ToLocal(v.CreatedAt),
                    Action = v.VersionNumber == 1 ? "Создан" : "Изменён",
                    FileSize = v.Size,
                    Hash = v.Hash,
                    IsMajorVersion = v.IsMajorVersion,
                    ChangeDescription = v.ChangeDescription,
                    IsFirstVersion = v.VersionNumber == 1
                }).ToList();

                FileHistory = new ObservableCollection<FileHistoryItemDto>(historyItems);
            }
            else
            {
                // Fallback: no versions, show single entry from metadata
                var metadata = _fileService.GetFileMetadata(virtualPath);
                if (metadata != null)
                {
                    FileHistory = new ObservableCollection<FileHistoryItemDto>
                    {
                        new FileHistoryItemDto
                        {
                            // A null current version becomes 1. The row is marked as the first
                            // version, so the compare command does nothing for it.
                            Version = metadata.CurrentVersion ?? 1,
                            Author = "—",
                            ModifiedDate = Helpers.UtcDisplayTime.ToLocal(metadata.LastModifiedAt != default ? metadata.LastModifiedAt : metadata.CreatedAt),
                            Action = "Создан",
                            FileSize = metadata.Size,
                            IsFirstVersion = true
                        }
                    };
                }
                else
                {
                    FileHistory = new ObservableCollection<FileHistoryItemDto>();
                }
            }

            // HasFileHistory depends on the collection's Count, so its notice is raised after any
            // of the three branches above replaces the collection.
            OnPropertyChanged(nameof(HasFileHistory));
            _logger.LogInformation("Загружена история файла: {ItemCount} записей", FileHistory.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при загрузке истории файла: {VirtualPath}", virtualPath);
            if (_currentFile?.Path != virtualPath) return;
            FileHistory = new ObservableCollection<FileHistoryItemDto>();
            OnPropertyChanged(nameof(HasFileHistory));
        }
    }

    /// <summary>
    /// Opens a file version in the system (downloads and launches).
    /// </summary>
    private async Task OpenVersionAsync(FileHistoryItemDto? item)
    {
        // Needs both a row and a selected file, since the download uses the selected file's path
        // and name with the row's version number.
        if (item == null || _currentFile == null) return;

        try
        {
            _logger.LogInformation("Открытие версии v{Version} файла: {Path}", item.Version, _currentFile.Path);

            // Download file version content
            var content = await _fileService.DownloadFileVersionAsync(_currentFile.Path, item.Version);

            // Save to temp directory with version number in name
            var tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BrameLor", "versions");
            // CreateDirectory succeeds when the folder already exists, so repeated opens reuse it.
            System.IO.Directory.CreateDirectory(tempDir);
            var extension = System.IO.Path.GetExtension(_currentFile.Name);
            var nameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(_currentFile.Name);
            // Puts the version before the extension, so the shell still picks the right program:
            // report.docx at version 3 becomes report_v3.docx under the temp folder's
            // BrameLor\versions.
            var tempFileName = $"{nameWithoutExt}_v{item.Version}{extension}";
            var tempFilePath = System.IO.Path.Combine(tempDir, tempFileName);

            // WriteAllBytesAsync replaces any earlier copy with the same name, so opening the same
            // version again overwrites the previous temp file.
            await System.IO.File.WriteAllBytesAsync(tempFilePath, content);

            // Launch default program
            Helpers.SafeProcessLaunch.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = tempFilePath,
                UseShellExecute = true
            });

            _logger.LogInformation("Версия v{Version} открыта: {TempPath}", item.Version, tempFilePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при открытии версии v{Version}: {Path}", item.Version, _currentFile?.Path);
            System.Windows.MessageBox.Show($"Не удалось открыть версию v{item.Version}: {ex.Message}",
                "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens the diff window comparing current version with the previous one.
    /// </summary>
    private async Task CompareWithPreviousAsync(FileHistoryItemDto? item)
    {
        // Returns early for the first version, because there is no Version - 1 to fetch.
        if (item == null || _currentFile == null || item.IsFirstVersion) return;

        try
        {
            // Checks that the file type is supported before downloading anything, and tells the
            // user which formats are supported when it is not.
            if (_fileDiffService == null || !_fileDiffService.CanDiff(_currentFile.Name))
            {
                System.Windows.MessageBox.Show(
                    "Сравнение для данного типа файлов не поддерживается.\n\n" +
                    "Поддерживаются:\n" +
                    "• текстовые файлы (.txt, .log, .md, .xml, .json, .csv, .cs, .xaml, .js, .html, …);\n" +
                    "• документы с извлечением текста: .doc, .docx, .xls, .xlsx, .pdf, .rtf\n" +
                    "  (для Office/PDF сравнивается извлечённый текст, не визуальная вёрстка).",
                    "Информация", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            _logger.LogInformation("Сравнение v{Version} с v{PrevVersion} файла: {Path}",
                item.Version, item.Version - 1, _currentFile.Path);

            // Both versions are downloaded at the same time. For row v3 this fetches v3 as the
            // current content and v2 as the previous.
            var currentTask = _fileService.DownloadFileVersionAsync(_currentFile.Path, item.Version);
            var previousTask = _fileService.DownloadFileVersionAsync(_currentFile.Path, item.Version - 1);
            await Task.WhenAll(currentTask, previousTask);
            var currentContent = await currentTask;
            var previousContent = await previousTask;

            FileDiffResult diffResult;
            // Document formats go to the service as raw bytes together with the file name. Other
            // files are decoded to text here first, with the older content always passed first.
            if (_fileDiffService.IsDocumentFormat(_currentFile.Name))
            {
                diffResult = await _fileDiffService.ComputeDocumentDiffAsync(
                    previousContent, currentContent, _currentFile.Name);
            }
            else
            {
                var currentText = DecodeToText(currentContent);
                var previousText = DecodeToText(previousContent);
                diffResult = _fileDiffService.ComputeTextDiff(previousText, currentText, _currentFile.Name);
            }

            // The older side's label reuses the author and date from the loaded history when that
            // row exists, and falls back to just the version number, for example "v2".
            var prevItem = FileHistory.FirstOrDefault(h => h.Version == item.Version - 1);
            string oldLabel = prevItem != null
                ? $"v{prevItem.Version} — {prevItem.Author} ({prevItem.FormattedDate})"
                : $"v{item.Version - 1}";
            string newLabel = $"v{item.Version} — {item.Author} ({item.FormattedDate})";

            var diffVm = new FileDiffViewModel
            {
                OldText = diffResult.OldText,
                NewText = diffResult.NewText,
                OldVersionLabel = oldLabel,
                NewVersionLabel = newLabel,
                FileName = _currentFile.Name,
                AddedLines = diffResult.AddedLines,
                RemovedLines = diffResult.RemovedLines
            };

            // Opened modeless and owned by the main window, so several diff windows can be open
            // while the panel stays usable.
            var diffWindow = new Views.Projects.Files.FileDiffView
            {
                DataContext = diffVm,
                Owner = System.Windows.Application.Current.MainWindow
            };
            diffWindow.Show();

            _logger.LogInformation("Diff окно открыто: v{PrevVersion} vs v{Version}", item.Version - 1, item.Version);
        }
        catch (InvalidDataException idx)
        {
            _logger.LogWarning(idx, "Невозможно извлечь текст для diff: {Path}", _currentFile?.Path);
            System.Windows.MessageBox.Show(
                idx.Message,
                "Сравнение недоступно. Невозможно извлечь текст",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        catch (InvalidOperationException iox)
        {
            _logger.LogWarning(iox, "Сравнение документа недоступно из-за ограничения/формата: {Path}", _currentFile?.Path);
            System.Windows.MessageBox.Show(
                iox.Message,
                "Сравнение недоступно из-за ограничения длины/формата/шифрования",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при сравнении версий: {Path}", _currentFile?.Path);
            System.Windows.MessageBox.Show($"Не удалось сравнить версии: {ex.Message}",
                "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Decodes downloaded bytes for text diffing. A leading UTF-8 byte-order mark, or a UTF-16
    /// little- or big-endian one, picks that encoding and is stripped from the result.
    /// </summary>
    private static string DecodeToText(byte[] content)
    {
        if (content.Length >= 3 && content[0] == 0xEF && content[1] == 0xBB && content[2] == 0xBF)
            return System.Text.Encoding.UTF8.GetString(content, 3, content.Length - 3);
        if (content.Length >= 2 && content[0] == 0xFF && content[1] == 0xFE)
            return System.Text.Encoding.Unicode.GetString(content, 2, content.Length - 2);
        if (content.Length >= 2 && content[0] == 0xFE && content[1] == 0xFF)
            return System.Text.Encoding.BigEndianUnicode.GetString(content, 2, content.Length - 2);
        // With no byte-order mark, strict UTF-8 is tried first. The true flag makes invalid
        // sequences throw instead of being replaced, and that throw sends the bytes to the next
        // step.
        try { return new System.Text.UTF8Encoding(false, true).GetString(content); }
        catch { }
        // Registers the code-pages provider so that GetEncoding can resolve code page 1251, which
        // any bytes that are not valid UTF-8 are decoded with.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        return System.Text.Encoding.GetEncoding(1251).GetString(content);
    }

    /// <summary>
    /// Clears detail information.
    /// </summary>
    private void ClearDetails()
    {
        // Clearing CurrentFile also turns DetailsPanelTitle back to the file title, since a null
        // item does not count as a directory.
        CurrentFile = null;
        OnPropertyChanged(nameof(DetailsPanelTitle));
        FileName = "";
        FileSize = "";
        CreatedDate = null;
        ModifiedDate = null;
        CreatedBy = "";
        IsLocked = false;
        LockedBy = null;
        CurrentVersion = null;
        CanPreview = false;
        PreviewType = PreviewType.None;
        PreviewContent = null;
        PreviewErrorMessage = null;
        // These collections are emptied in place rather than replaced, so the Has* notices below
        // are raised by hand to refresh the bindings.
        RelatedTasks.Clear();
        RelatedProjects.Clear();
        FileHistory.Clear();
        OnPropertyChanged(nameof(HasRelatedTasks));
        OnPropertyChanged(nameof(HasRelatedProjects));
        OnPropertyChanged(nameof(HasFileHistory));
    }
}
