using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Services.VFS;
using BrameLor.Wpf.Services.SignalR;
using BrameLor.Wpf.Services.Licensing;
using BrameLor.Application.Licensing;
using BrameLor.Wpf.ViewModels.Projects;
using BrameLor.Wpf.ViewModels.Projects.Files;
using Microsoft.Extensions.Options;
using BrameLor.Wpf.Configuration;
using BrameLor.Wpf.Helpers;
using BrameLor.Application.Common.Interfaces;
using MaterialDesignThemes.Wpf;

namespace BrameLor.Wpf.ViewModels.Projects.ProjectDetail.Tabs;

/// <summary>
/// ViewModel для таба "Файлы" в деталях проекта.
/// </summary>
public class ProjectFilesViewModel : ViewModelBase, IDisposable
{
    private readonly IFileService _fileService;
    private readonly IVFSService _vfsService;
    private readonly IDialogService _dialogService;
    private readonly IFileSystemHandler _fileSystemHandler;
    private readonly IHierarchicalCacheService _cacheService;
    private readonly SignalRService _signalRService;
    private readonly ILogger<ProjectFilesViewModel> _logger;
    private readonly Func<CreateFolderViewModel> _createFolderViewModelFactory;
    private readonly Func<UploadFileViewModel> _uploadFileViewModelFactory;
    private readonly Func<MergeSignaturesViewModel> _mergeSignaturesViewModelFactory;
    private readonly Func<ConvertHeicToJpgViewModel> _convertHeicToJpgViewModelFactory;
    private readonly Func<FilePermissionsViewModel> _filePermissionsViewModelFactory;
    private readonly Func<IFileService, FileItemViewModel> _fileItemViewModelFactory;
    private readonly IProjectMemberService _projectMemberService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILicenseStatusStore _licenseStore;
    private readonly string? _mobileAppUrl;

    private Guid _projectId;
    private bool _isProjectGuest;
    private bool _isLoading;
    private bool _isLoadingRequested;
    private bool _isRefreshing;
    private string? _errorMessage;

    // Debounce для FSWatcher чтобы не вызывать обновление при каждом событии
    private CancellationTokenSource? _fsWatcherDebounce;
    private const int FsWatcherDebounceMs = 500;

    private FileItemViewModel? _selectedFolder;
    private FileItemViewModel? _selectedFile;
    private bool _isDetailsPanelOpen;
    private string _projectName = "";
    private string _projectRootPath = "/";
    private string _currentPath = "/";

    // Локальный кэш статусов блокировки из SignalR (решает гонку состояний).
    // TTL защищает от вечного overlay, если событие потерялось и refresh не подтянул модель.
    private static readonly TimeSpan LockOverlayTtl = TimeSpan.FromSeconds(5);
    /// <summary>
    /// UtcExpires is an absolute UTC deadline, set to now plus LockOverlayTtl whenever a lock event
    /// arrives.
    /// </summary>
    private readonly record struct FileLockOverlayEntry(bool IsLocked, string? LockedBy, DateTime UtcExpires);

    /// <summary>
    /// This is a concurrent map because lock events are written from the SignalR callback thread,
    /// while reads happen during list mapping.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, FileLockOverlayEntry> _lockStatusOverlay = new();

    // ─── ПЕРВЫЙ ЭТАП: Дерево папок слева ───
    private ObservableCollection<FileItemViewModel> _folderTree = new();

    // ─── ВТОРОЙ ЭТАП: Содержимое выбранной папки ───
    private ObservableCollection<FileItemViewModel> _currentFiles = new();

    public ProjectFilesViewModel(
        IFileService fileService,
        IVFSService vfsService,
        IDialogService dialogService,
        FileDetailViewModel fileDetailViewModel,
        Func<CreateFolderViewModel> createFolderViewModelFactory,
        Func<UploadFileViewModel> uploadFileViewModelFactory,
        Func<MergeSignaturesViewModel> mergeSignaturesViewModelFactory,
        Func<ConvertHeicToJpgViewModel> convertHeicToJpgViewModelFactory,
        Func<FilePermissionsViewModel> filePermissionsViewModelFactory,
        Func<IFileService, FileItemViewModel> fileItemViewModelFactory,
        IFileSystemHandler fileSystemHandler,
        IHierarchicalCacheService cacheService,
        SignalRService signalRService,
        IProjectMemberService projectMemberService,
        ICurrentUserService currentUserService,
        IOptions<MobileAppSettings> mobileAppOptions,
        ILogger<ProjectFilesViewModel> logger,
        ILicenseStatusStore licenseStore)
    {
        _fileService = fileService;
        _projectMemberService = projectMemberService;
        _currentUserService = currentUserService;
        _vfsService = vfsService;
        _dialogService = dialogService;
        _fileSystemHandler = fileSystemHandler;
        _cacheService = cacheService;
        _signalRService = signalRService;
        FileDetailViewModel = fileDetailViewModel; // Initialize FileDetailViewModel
        _createFolderViewModelFactory = createFolderViewModelFactory;
        _uploadFileViewModelFactory = uploadFileViewModelFactory;
        _mergeSignaturesViewModelFactory = mergeSignaturesViewModelFactory;
        _convertHeicToJpgViewModelFactory = convertHeicToJpgViewModelFactory;
        _filePermissionsViewModelFactory = filePermissionsViewModelFactory;
        _fileItemViewModelFactory = fileItemViewModelFactory;
        _logger = logger;
        _licenseStore = licenseStore;

        _licenseStore.Changed += OnLicenseChanged;

        // A blank or whitespace URL becomes null, which disables CopyFileLinkCommand through its
        // CanExecute.
        string? mobileAppUrl = mobileAppOptions.Value.Url?.Trim();
        _mobileAppUrl = string.IsNullOrEmpty(mobileAppUrl) ? null : mobileAppUrl;

        // Подписываемся на события файловой системы
        _fileService.FileSystemChanged += OnFileSystemChanged;
        _fileSystemHandler.FileDownloadProgress += OnFileDownloadProgress;
        _signalRService.OnFileLockChanged += OnFileLockChanged;

        // Инициализируем команды
        CreateFolderCommand = new AsyncRelayCommand(
            execute: ExecuteCreateFolderAsync,
            canExecute: () => CanExecuteFileOperations());

        UploadFileCommand = new AsyncRelayCommand(
            execute: ExecuteUploadFileAsync,
            canExecute: () => CanExecuteFileOperations());

        // Delete is the one file command with no guest or root check; it only needs a target and
        // no load in progress.
        DeleteFileCommand = new AsyncRelayCommand<FileItemViewModel>(
            execute: ExecuteDeleteFileAsync,
            canExecute: @file => CanExecuteDeleteFile(@file));

        RenameFileCommand = new AsyncRelayCommand<FileItemViewModel>(
            execute: ExecuteRenameFileAsync,
            canExecute: @file => CanExecuteFileOperations());

        // Download is offered only for files, never for folders.
        DownloadFileCommand = new AsyncRelayCommand<FileItemViewModel>(
            execute: ExecuteDownloadFileAsync,
            canExecute: file => file != null && !file.IsDirectory);

        // Copy is disabled when no mobile URL is configured.
        CopyFileLinkCommand = new RelayCommand(
            execute: file => CopyFileLink(file as FileItemViewModel),
            canExecute: _ => !string.IsNullOrWhiteSpace(_mobileAppUrl));

        RefreshCommand = new AsyncRelayCommand(
            execute: ExecuteRefreshAsync);

        OpenItemCommand = new AsyncRelayCommand<FileItemViewModel>(
            execute: ExecuteOpenItemAsync,
            canExecute: file => file != null);

        NavigateUpCommand = new AsyncRelayCommand(
            execute: ExecuteNavigateUpAsync,
            canExecute: CanExecuteNavigateUp);

        CloseDetailsCommand = new RelayCommand(
            execute: ExecuteCloseDetails);

        MergeSignaturesCommand = new AsyncRelayCommand(
            execute: ExecuteMergeSignaturesAsync,
            canExecute: () => CanExecuteFileOperations());

        ConvertHeicToJpgCommand = new AsyncRelayCommand(
            execute: ExecuteConvertHeicToJpgAsync,
            canExecute: () => CanExecuteFileOperations());

        ShowInExplorerCommand = new RelayCommand(
            execute: _ => ExecuteShowInExplorer(),
            canExecute: _ => !string.IsNullOrEmpty(CurrentPath));

        ShowFileInfoCommand = new RelayCommand<FileItemViewModel>(
            execute: ExecuteShowFileInfo);

        DropFilesCommand = new AsyncRelayCommand<string[]>(
            execute: ExecuteDropFilesAsync);

        ManagePermissionsCommand = new AsyncRelayCommand(
            execute: ExecuteManagePermissionsAsync,
            canExecute: () => CanManagePermissions());

        Title = "Файлы проекта";
    }

    public void Dispose()
    {
        // The handlers are unsubscribed first so that the service events stop reaching this
        // instance after disposal.
        _fileService.FileSystemChanged -= OnFileSystemChanged;
        _fileSystemHandler.FileDownloadProgress -= OnFileDownloadProgress;
        _signalRService.OnFileLockChanged -= OnFileLockChanged;
        _licenseStore.Changed -= OnLicenseChanged;
        try
        {
            // Cancel may throw if the source was already disposed; it is ignored so unsubscribe
            // and Dispose still complete.
            _fsWatcherDebounce?.Cancel();
        }
        catch
        {
            // ignored
        }
        _fsWatcherDebounce?.Dispose();
        _fsWatcherDebounce = null;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Модуль <c>vfs</c> в лицензии — без него не грузим дерево.
    /// </summary>
    public bool IsVfsLicensed => _licenseStore.HasModule(LicenseModule.Vfs);

    private void OnLicenseChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(IsVfsLicensed));
    }

    #region Свойства - Первый этап: Дерево папок

    /// <summary>
    /// Дерево папок слева (только директории).
    /// </summary>
    public ObservableCollection<FileItemViewModel> FolderTree
    {
        get => _folderTree;
        private set => SetProperty(ref _folderTree, value);
    }

    /// <summary>
    /// Выбранная папка в дереве слева.
    /// </summary>
    public FileItemViewModel? SelectedFolder
    {
        get => _selectedFolder;
        set
        {
            // Игнорируем изменения во время refresh чтобы выбор не сбрасывался TreeView
            if (_isRefreshing) return;

            if (SetProperty(ref _selectedFolder, value))
            {
                (ManagePermissionsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                (CreateFolderCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                (UploadFileCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();

                // При смене папки загружаем её содержимое
                if (value != null)
                {
                    // Fire-and-forget: LoadFolderContentsAsync catches its own exceptions and
                    // reports them through ErrorMessage.
                    _ = LoadFolderContentsAsync(value.Path);
                }
            }
        }
    }

    #endregion

    #region Свойства - Второй этап: Содержимое папки

    /// <summary>
    /// Является ли текущий пользователь гостем проекта
    /// </summary>
    public bool IsProjectGuest
    {
        get => _isProjectGuest;
        private set => SetProperty(ref _isProjectGuest, value);
    }

    /// <summary>
    /// Список элементов (папок и файлов) внутри выбранной папки.
    /// </summary>
    public ObservableCollection<FileItemViewModel> CurrentFiles
    {
        get => _currentFiles;
        private set => SetProperty(ref _currentFiles, value);
    }

    /// <summary>
    /// Выбранный файл или папка во втором окне.
    /// </summary>
    public FileItemViewModel? SelectedFile
    {
        get => _selectedFile;
        set
        {
            if (SetProperty(ref _selectedFile, value))
            {
                (DeleteFileCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                (RenameFileCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                (DownloadFileCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                (OpenItemCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                (ManagePermissionsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Видимость панели свойств справа.
    /// </summary>
    public bool IsDetailsVisible
    {
        get => _isDetailsPanelOpen;
        private set => SetProperty(ref _isDetailsPanelOpen, value);
    }

    /// <summary>
    /// ViewModel для панели сведений о файле справа.
    /// </summary>
    public FileDetailViewModel FileDetailViewModel { get; }

    #endregion

    #region Общие свойства

    /// <summary>
    /// Текущий логический путь виртуальной папки.
    /// </summary>
    public string CurrentPath
    {
        get => _currentPath;
        private set => SetProperty(ref _currentPath, value);
    }

    /// <summary>
    /// Флаг загрузки данных
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            // Only the first switch-on schedules the delay; repeated true calls while the flag is
            // already set are ignored, so there is at most one pending timer.
            _isLoadingRequested = value;
            if (value && !_isLoading)
            {
                // Включение: с задержкой 300ms, чтобы skeleton не мигал при быстрых операциях
                _ = Task.Delay(300).ContinueWith(_ =>
                {
                    // The re-check reads the state the caller last requested; SetProperty raises
                    // the change only if the value actually differs.
                    if (_isLoadingRequested && SetProperty(ref _isLoading, true))
                    {
                        (CreateFolderCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                        (UploadFileCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                        (DeleteFileCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                        (RenameFileCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                        (RefreshCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            else if (!value && _isLoading)
            {
                // Выключение: мгновенно, чтобы skeleton исчез сразу после загрузки
                SetProperty(ref _isLoading, false);
            }

            // Обновляем CanExecute при любом изменении (включая отмену pending задачи)
            if (value != _isLoading)
            {
                (CreateFolderCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                (UploadFileCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                (DeleteFileCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                (RenameFileCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                (RefreshCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Сообщение об ошибке
    /// </summary>
    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    #endregion

    #region Команды

    /// <summary>
    /// Команда для создания новой папки во втором окне.
    /// </summary>
    public ICommand CreateFolderCommand { get; }

    /// <summary>
    /// Команда для загрузки файла во втором окне.
    /// </summary>
    public ICommand UploadFileCommand { get; }

    /// <summary>
    /// Команда для удаления файла или папки во втором окне.
    /// </summary>
    public ICommand DeleteFileCommand { get; }

    /// <summary>
    /// Команда для переименования файла или папки во втором окне.
    /// </summary>
    public ICommand RenameFileCommand { get; }

    /// <summary>
    /// Команда для скачивания файла из VFS.
    /// </summary>
    public ICommand DownloadFileCommand { get; }

    /// <summary>
    /// Команда копирования ссылки на файл для мобильного приложения.
    /// </summary>
    public ICommand CopyFileLinkCommand { get; }

    /// <summary>
    /// Команда для обновления списка файлов.
    /// </summary>
    public ICommand RefreshCommand { get; }

    /// <summary>
    /// Команда открытия файла или директории по двойному клику (с кэшированием).
    /// </summary>
    public ICommand OpenItemCommand { get; }

    /// <summary>
    /// Команда перехода в родительскую папку.
    /// </summary>
    public ICommand NavigateUpCommand { get; }

    /// <summary>
    /// Команда закрытия правой панели.
    /// </summary>
    public ICommand CloseDetailsCommand { get; }

    /// <summary>
    /// Команда объединения PDF и подписей в текущей папке.
    /// </summary>
    public ICommand MergeSignaturesCommand { get; }

    /// <summary>
    /// Команда конвертации HEIC в JPG в текущей папке.
    /// </summary>
    public ICommand ConvertHeicToJpgCommand { get; }

    /// <summary>
    /// Команда открытия текущей папки в Проводнике Windows.
    /// </summary>
    public ICommand ShowInExplorerCommand { get; }

    /// <summary>
    /// Команда переключения панели свойств (информации о файле) справа.
    /// </summary>
    public ICommand ShowFileInfoCommand { get; }

    /// <summary>
    /// Команда загрузки файлов и папок в VFS через Drag&Drop.
    /// </summary>
    public ICommand DropFilesCommand { get; }

    /// <summary>
    /// Команда управления правами доступа к файлу/папке.
    /// </summary>
    public ICommand ManagePermissionsCommand { get; }

    #endregion

    #region Инициализация

    /// <summary>
    /// Инициализирует ViewModel с ID проекта.
    /// </summary>
    /// <param name="projectId">ID проекта.</param>
    /// <param name="projectName">Имя проекта.</param>
    /// <param name="initialFolderPath">Папка в виртуальном диске (например: "/ПроектАльфа/Рабочие чертежи").</param>
    /// <param name="selectFileId">Файл под курсором (результат поиска). Если есть, выделит его в списке.</param>
    public async Task InitializeAsync(Guid projectId, string? projectName = null, string? initialFolderPath = null, Guid? selectFileId = null)
    {
        try
        {
            _logger.LogInformation("Инициализация файлов проекта: {ProjectId}", projectId);

            // Without the vfs module nothing is assigned, so _projectId stays empty and later
            // commands act on defaults.
            if (!IsVfsLicensed)
            {
                _logger.LogInformation("Файлы проекта: модуль vfs не в лицензии — дерево не загружаем");
                return;
            }

            _projectId = projectId;
            _projectName = projectName ?? "";

            // Если имя проекта не передано, пытаемся извлечь его из initialFolderPath
            if (string.IsNullOrWhiteSpace(_projectName) && !string.IsNullOrWhiteSpace(initialFolderPath))
            {
                // Example: "\Alpha\Drawings\a.pdf" normalizes to "Alpha/Drawings/a.pdf", which
                // gives the project name "Alpha".
                var norm = initialFolderPath.Replace('\\', '/').Trim('/');
                int firstSlash = norm.IndexOf('/');
                _projectName = firstSlash < 0 ? norm : norm.Substring(0, firstSlash);
            }

            // Устанавливаем корневой путь проекта (даже если _projectName пустое — будет корень "/")
            _projectRootPath = string.IsNullOrWhiteSpace(_projectName) ? "/" : "/" + _projectName;

            await RefreshProjectGuestFlagAsync();
            await LoadFolderTreeAsync();

            // Определяем стартовую папку. Если передали путь к файлу — обрезаем до родительской папки.
            string targetPath = string.IsNullOrWhiteSpace(initialFolderPath)
                ? _projectRootPath
                : NormalizeVirtualFolderPath(initialFolderPath);

            await LoadFolderContentsAsync(targetPath);

            // Если файл был под курсором — выделяем его (Guid.Empty не ищем)
            if (selectFileId.HasValue && selectFileId.Value != Guid.Empty)
            {
                // The lookup runs only on the starting folder; a file outside it stays unselected.
                var fileToSelect = CurrentFiles.FirstOrDefault(f => !f.IsDirectory && f.Id == selectFileId.Value);
                if (fileToSelect != null)
                {
                    SelectedFile = fileToSelect;
                }
            }

            _logger.LogInformation("Файлы проекта инициализированы: {ProjectId}, папка={Path}", projectId, targetPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка инициализации файлов проекта: {ProjectId}", projectId);
            ErrorMessage = $"Ошибка загрузки: {ex.Message}";
        }
    }

    /// <summary>
    /// Нормализует виртуальный путь: если путь похож на путь к файлу, отрезает имя файла
    /// и возвращает путь к родительской папке.
    /// </summary>
    private static string NormalizeVirtualFolderPath(string path)
    {
        var p = path.Replace('\\', '/').Trim();
        if (string.IsNullOrEmpty(p))
            return "/";

        // Если путь выглядит как файл (последний сегмент содержит точку и путь не оканчивается на '/') — идём к родительской папке
        if (p.Substring(p.LastIndexOf('/') + 1).Contains('.') && !p.EndsWith('/'))
        {
            var lastSlash = p.LastIndexOf('/');
            if (lastSlash > 0)
                p = p.Substring(0, lastSlash);
            else if (lastSlash == 0)
                p = "/";
        }

        return string.IsNullOrEmpty(p) ? "/" : p;
    }

    /// <summary>
    /// Первый этап: Загрузить дерево папок слева (только директории).
    /// </summary>
    private async Task LoadFolderTreeAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;

            _logger.LogDebug("Загрузка дерева папок проекта: {ProjectId}", _projectId);

            // Корень проекта = "/НазваниеПроекта" (например: "/Project12")
            var tree = await _fileService.GetFileTreeAsync(_projectRootPath);

            // В дереве только папки, файлы только во втором окне
            var treeViewModels = new ObservableCollection<FileItemViewModel>();
            foreach (var folder in tree.Folders.OrderBy(f => f.Name))
            {
                // Lazy loading: подпапки не грузим на этом этапе
                var folderViewModel = MapToFileItemViewModel(folder, isLazy: true);
                treeViewModels.Add(folderViewModel);
            }

            FolderTree = treeViewModels;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка загрузки дерева папок: {ProjectId}", _projectId);
            ErrorMessage = $"Ошибка загрузки дерева папок: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Загружает только подпапки для папки (lazy loading при раскрытии узла TreeView).
    /// </summary>
    private async Task LoadSubfoldersAsync(FileItemViewModel folder)
    {
        try
        {
            var tree = await _fileService.GetFileTreeAsync(folder.Path);
            // Children are cleared only after the fetch succeeds, so a failed fetch keeps the old
            // subfolders.
            folder.Children.Clear();

            foreach (var subFolder in tree.Folders.OrderBy(f => f.Name))
            {
                // Lazy loading: подпапки не раскрываем автоматически
                var subFolderViewModel = MapToFileItemViewModel(subFolder, isLazy: true);
                folder.Children.Add(subFolderViewModel);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка загрузки подпапок для {Path}", folder.Path);
        }
    }

    /// <summary>
    /// Второй этап: Загрузить содержимое выбранной папки (папки + файлы в одном окне).
    /// </summary>
    private async Task LoadFolderContentsAsync(string path)
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;
            // CurrentPath changes before the fetch, so after a failed load it points at the folder
            // that failed while the list still shows the previous contents.
            CurrentPath = path;

            _logger.LogDebug("Загрузка содержимого папки: {Path}", path);

            var tree = await _fileService.GetFileTreeAsync(path);

            var items = new ObservableCollection<FileItemViewModel>();

            // Folders come first and files after them, each sorted by name with the default
            // comparer.
            foreach (var folder in tree.Folders.OrderBy(f => f.Name))
                items.Add(MapToFileItemViewModel(folder));

            foreach (var file in tree.Files.OrderBy(f => f.Name))
                items.Add(MapToFileItemViewModel(file));

            // The whole collection is replaced instead of being edited in place, so bindings see
            // one change.
            CurrentFiles = items;

            _logger.LogInformation("Загружено содержимое папки {Path}: {FolderCount} папок, {FileCount} файлов",
                path, tree.Folders.Count, tree.Files.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка загрузки содержимого папки: {Path}", path);
            ErrorMessage = $"Ошибка загрузки папки: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Маппит FileMetadataDto на FileItemViewModel.
    /// </summary>
    /// <param name="dto">DTO с данными файла/папки.</param>
    /// <param name="isLazy">Если true, подпапки не загружаются автоматически (Lazy loading).</param>
    private FileItemViewModel MapToFileItemViewModel(FileMetadataDto dto, bool isLazy = false)
    {
        // Для папок дерева (isLazy=true) создаём VM через factory,
        // для списка файлов (isLazy=false) создаём обычную FileItemViewModel
        FileItemViewModel vm;
        // Only tree folders get the factory-built VM with the file service; list items are plain
        // instances.
        if (isLazy && dto.IsDirectory)
            vm = _fileItemViewModelFactory(_fileService);
        else
            vm = new FileItemViewModel();

        vm.Id = dto.Id;
        vm.Name = dto.Name;
        vm.Path = dto.Path;
        vm.IsDirectory = dto.IsDirectory;
        vm.HasChildren = dto.HasChildren;
        vm.Size = dto.Size;
        vm.CreatedAt = dto.CreatedAt;
        vm.LastModifiedAt = dto.LastModifiedAt;
        vm.IsLocked = dto.IsLocked;
        vm.LockedBy = dto.LockedBy;
        vm.CurrentVersion = dto.CurrentVersion;
        vm.IsCached = dto.IsCached;

        // Накладываем актуальный статус блокировки из локального кэша (решает гонку)
        ApplyLockOverlayIfPresent(vm);

        return vm;
    }

    /// <summary>
    /// Применяет статус блокировки из локального оверлея к элементу списка (если для него получили событие SignalR).
    /// Действует только до истечения локального TTL (защита от вечного overlay).
    /// </summary>
    private void ApplyLockOverlayIfPresent(FileItemViewModel item)
    {
        if (!item.Id.HasValue)
            return;

        if (!_lockStatusOverlay.TryGetValue(item.Id.Value, out var status))
            return;

        // Entries older than LockOverlayTtl (5 seconds) are dropped when they are read, so a lost
        // follow-up event cannot pin a stale lock state on the item forever.
        if (DateTime.UtcNow > status.UtcExpires)
        {
            _lockStatusOverlay.TryRemove(item.Id.Value, out _);
            return;
        }

        item.IsLocked = status.IsLocked;
        item.LockedBy = status.LockedBy;
    }

    #endregion

    #region Обработчики команд

    /// <summary>
    /// Создать папку во втором окне.
    /// </summary>
    private async Task ExecuteCreateFolderAsync()
    {
        try
        {
            _logger.LogInformation("Открытие диалога создания папки в {Path}", CurrentPath);

            var createFolderVm = _createFolderViewModelFactory();
            createFolderVm.Initialize(_projectId, CurrentPath);

            var result = await DialogHost.Show(createFolderVm, "ProjectDetailDialogHost");

            if (result is true)
            {
                // A new folder must show in the tree too, so this does a full refresh rather than
                // a folder-only reload.
                await ExecuteRefreshAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка создания папки");
            ErrorMessage = $"Ошибка создания папки: {ex.Message}";
        }
    }

    /// <summary>
    /// Загрузить файл в выбранную папку.
    /// </summary>
    private async Task ExecuteUploadFileAsync()
    {
        try
        {
            _logger.LogInformation("Открытие диалога загрузки файла в {Path}", CurrentPath);

            var uploadFileVm = _uploadFileViewModelFactory();
            uploadFileVm.Initialize(_projectId, CurrentPath);

            var result = await DialogHost.Show(uploadFileVm, "ProjectDetailDialogHost");

            if (result is true)
            {
                // An upload changes only this folder, so the tree is not reloaded.
                await RefreshCurrentFolderAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка загрузки файла");
            ErrorMessage = $"Ошибка загрузки файла: {ex.Message}";
        }
    }

    /// <summary>
    /// Объединить PDF и подписи в текущей папке.
    /// </summary>
    private async Task ExecuteMergeSignaturesAsync()
    {
        try
        {
            _logger.LogInformation("Открытие диалога объединения подписей в {Path}", CurrentPath);

            var mergeSignaturesVm = _mergeSignaturesViewModelFactory();
            mergeSignaturesVm.Initialize(_projectId, _projectName ?? "", CurrentPath);

            await DialogHost.Show(mergeSignaturesVm, "ProjectDetailDialogHost");

            // Всегда обновляем список файлов после закрытия диалога
            await RefreshCurrentFolderAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при объединении подписей");
            ErrorMessage = $"Ошибка при объединении подписей: {ex.Message}";
        }
    }

    /// <summary>
    /// Конвертировать HEIC в JPG в текущей папке.
    /// </summary>
    private async Task ExecuteConvertHeicToJpgAsync()
    {
        try
        {
            _logger.LogInformation("Открытие диалога конвертации HEIC в {Path}", CurrentPath);

            // Если выбран HEIC файл, передаём его в диалог как выбранный
            string? selectedPath = null;
            if (SelectedFile != null && !SelectedFile.IsDirectory &&
                Services.Images.MagickHeicConversionService.IsHeicExtension(SelectedFile.Name))
            {
                selectedPath = SelectedFile.Path;
            }

            var convertHeicVm = _convertHeicToJpgViewModelFactory();
            convertHeicVm.Initialize(_projectId, _projectName ?? "", CurrentPath, selectedPath);

            await DialogHost.Show(convertHeicVm, "ProjectDetailDialogHost");

            // Обновляем список файлов после закрытия диалога
            await RefreshCurrentFolderAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при конвертации HEIC");
            ErrorMessage = $"Ошибка при конвертации HEIC: {ex.Message}";
        }
    }

    /// <summary>
    /// Управление правами доступа к файлу или папке.
    /// </summary>
    private async Task ExecuteManagePermissionsAsync()
    {
        var target = SelectedFile ?? SelectedFolder;
        if (target == null)
            return;

        try
        {
            _logger.LogInformation("Открытие диалога управления правами для {Name}", target.Name);

            // A missing or empty Id blocks the dialog, because permissions are keyed by the object
            // Id.
            if (target.Id == null || target.Id == Guid.Empty)
            {
                ErrorMessage = "Невозможно определить ID объекта для управления правами";
                return;
            }

            var fileId = target.Id.Value;

            var dialog = _filePermissionsViewModelFactory();
            await dialog.InitializeAsync(_projectId, fileId, target.Name);

            var result = await DialogHost.Show(dialog, "ProjectDetailDialogHost");
            if (result is true)
            {
                _logger.LogInformation("Права доступа к {Name} обновлены", target.Name);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при управлении правами доступа");
            ErrorMessage = $"Ошибка при управлении правами: {ex.Message}";
        }
    }

    /// <summary>
    /// Удалить файл или папку.
    /// </summary>
    private async Task ExecuteDeleteFileAsync(FileItemViewModel? file)
    {
        if (file == null) return;

        try
        {
            var fileType = file.IsDirectory ? "папку" : "файл";
            var confirmed = await _dialogService.ShowConfirmationDialogAsync(
                $"Вы уверены, что хотите удалить {fileType} '{file.Name}'?",
                "Подтверждение удаления");

            if (!confirmed)
                return;

            _logger.LogInformation("Удаление {Type}: {Path}", fileType, file.Path);

            var success = await _fileService.DeleteFileAsync(file.Path, file.IsDirectory);

            if (success)
            {
                // Для папки обновляем дерево и список, для файла — только текущую папку
                if (file.IsDirectory)
                    await ExecuteRefreshAsync();
                else
                    await RefreshCurrentFolderAsync();

                _logger.LogInformation("{Type} успешно удален: {Path}", fileType, file.Path);
            }
            else
            {
                // Репозиторий вернул false — тихо игнорировать нельзя, иначе пользователь кликает в пустоту
                ErrorMessage = $"Не удалось удалить {fileType} '{file.Name}' — сервер отклонил запрос (нет прав или файл заблокирован)";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка удаления: {Path}", file.Path);
            // The inner exception message is shown when there is one, since it carries the server
            // reason rather than the wrapper text.
            var detail = ex.InnerException?.Message ?? ex.Message;
            ErrorMessage = $"Ошибка удаления '{file.Name}': {detail}";
        }
    }

    /// <summary>
    /// Открыть текущую папку VFS в Проводнике Windows.
    /// </summary>
    private void ExecuteShowInExplorer()
    {
        try
        {
            var physicalPath = _fileService.GetPhysicalPath(CurrentPath);

            if (System.IO.Directory.Exists(physicalPath))
            {
                Helpers.SafeProcessLaunch.Start("explorer.exe", physicalPath);
                _logger.LogInformation("Открыта папка в проводнике: {Path}", physicalPath);
            }
            else
            {
                ErrorMessage = $"Папка не найдена на VFS-диске";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка открытия папки в проводнике: {Path}", CurrentPath);
            ErrorMessage = $"Ошибка: {ex.Message}";
        }
    }

    /// <summary>
    /// Переименовать файл или папку.
    /// </summary>
    private async Task ExecuteRenameFileAsync(FileItemViewModel? file)
    {
        if (file == null) return;

        try
        {
            _logger.LogInformation("Переименование: {Path}", file.Path);

            // Получаем текущее имя через Name VM — более надёжно, чем разбивать Path.
            var currentName = file.Name;

            // Вызываем диалог ввода
            var newName = await _dialogService.ShowInputDialogAsync(
                "Переименовать",
                "Введите новое имя:",
                currentName);

            // A blank name or an unchanged name ends the rename without any call.
            if (string.IsNullOrWhiteSpace(newName) || newName == currentName)
            {
                return;
            }

            // Строим новый виртуальный путь напрямую, без обращения к диску.
            // VFS-путь не равен физическому пути — GetFullPath/Path.Combine разрушают иерархию.
            var parentDir = System.IO.Path.GetDirectoryName(file.Path)?.Replace('\\', '/') ?? "/";
            var newVirtualPath = parentDir.TrimEnd('/') + "/" + newName;

            // The rename runs on the thread pool so the UI stays responsive during the VFS call.
            var success = await Task.Run(() =>
                _fileService.RenameFile(file.Path, newVirtualPath));

            if (success)
            {
                _logger.LogInformation("Файл переименован: {OldPath} -> {NewPath}", file.Path, newVirtualPath);
                await RefreshCurrentFolderAsync();
            }
            else
            {
                ErrorMessage = $"Не удалось переименовать файл";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка переименования: {Path}", file.Path);
            ErrorMessage = $"Ошибка переименования: {ex.Message}";
        }
    }

    /// <summary>
    /// Скачать файл из VFS с сохранением в выбранную папку.
    /// </summary>
    private async Task ExecuteDownloadFileAsync(FileItemViewModel? file)
    {
        if (file == null || file.IsDirectory) return;

        try
        {
            _logger.LogInformation("Скачивание файла: {Path}", file.Path);

            // Открываем диалог сохранения файла
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = file.Name,
                Title = "Сохранить файл"
            };

            if (saveDialog.ShowDialog() != true)
                return; // Пользователь отменил диалог

            // Скачиваем файл
            file.IsDownloading = true;
            try
            {
                // Получаем физический путь
                var physicalPath = _fileService.GetPhysicalPath(file.Path);

                // Копируем файл в выбранное место
                await Task.Run(() => System.IO.File.Copy(physicalPath, saveDialog.FileName, overwrite: true));

                _logger.LogInformation("Файл скачан: {Path} -> {Destination}", file.Path, saveDialog.FileName);
            }
            finally
            {
                file.IsDownloading = false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка скачивания: {Path}", file.Path);
            ErrorMessage = $"Ошибка скачивания: {ex.Message}";
        }
    }

    private void CopyFileLink(FileItemViewModel? file)
    {
        // Links are built only for files with a non-empty Id; otherwise the method does nothing,
        // without reporting an error.
        if (file is null || file.IsDirectory || !file.Id.HasValue || file.Id == Guid.Empty)
            return;

        if (string.IsNullOrWhiteSpace(_mobileAppUrl))
        {
            ErrorMessage = "Ссылка мобильного приложения не настроена (MobileApp:Url).";
            return;
        }

        try
        {
            var deepLink = BrameLorDeepLinkHelper.BuildFileUrl(_mobileAppUrl!, file.Id.Value, file.Name);
            System.Windows.Clipboard.SetText(deepLink);
            ErrorMessage = null;

            // The snackbar is shown only when the main window's DataContext is a MainViewModel;
            // the copy itself does not depend on it.
            if (System.Windows.Application.Current.MainWindow?.DataContext is MainViewModel mainVm)
                mainVm.SnackbarMessageQueue.Enqueue("Ссылка на файл скопирована.");

            _logger.LogInformation("Ссылка на файл скопирована: {Url}", deepLink);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка копирования ссылки файла {FileId}", file.Id);
            ErrorMessage = $"Не удалось скопировать ссылку: {ex.Message}";
        }
    }

    /// <summary>
    /// Открыть файл или директорию (с кэшированием).
    /// </summary>
    private async Task ExecuteOpenItemAsync(FileItemViewModel? item)
    {
        if (item == null) return;

        // Если это папка, переходим в нее
        if (item.IsDirectory)
        {
            try
            {
                _logger.LogDebug("Открытие папки по двойному клику: {Path}", item.Path);

                // Ищем узел в FolderTree (первый этап), чтобы выделить его в дереве
                var treeFolder = FindFolderNode(FolderTree, item.Path);
                // Selecting a tree node reloads the list through the SelectedFolder setter;
                // folders not yet in the lazy tree are loaded directly.
                if (treeFolder != null)
                {
                    treeFolder.IsExpanded = true;
                    SelectedFolder = treeFolder; // вторая панель обновится через setter
                }
                else
                {
                    await LoadFolderContentsAsync(item.Path);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка при открытии папки: {Path}", item.Path);
                ErrorMessage = $"Ошибка навигации: {ex.Message}";
            }
        }
        else
        {
            // Если это файл — открываем его через VFS в фоновом потоке
            try
            {
                _logger.LogInformation("Открытие файла: {Path}", item.Path);
                
                // Включаем флаг загрузки для индикации в UI
                item.IsDownloading = true;
                
                // Выполняем скачивание/открытие в пуле потоков чтобы интерфейс не зависал
                var success = await Task.Run(() => _fileService.OpenFile(item.Path));
                
                if (success)
                {
                    // Помечаем файл как находящийся в кэше VFS
                    item.IsCached = true;
                }
                else
                {
                    ErrorMessage = "VFS не запущен. Запустите виртуальный диск для открытия файлов.";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка открытия файла: {Path}", item.Path);
                ErrorMessage = $"Ошибка открытия файла: {ex.Message}";
            }
            finally
            {
                // Выключаем флаг загрузки
                item.IsDownloading = false;
            }
        }
    }

    /// <summary>
    /// Обновить содержимое текущей папки.
    /// </summary>
    private async Task RefreshCurrentFolderAsync()
    {
        try
        {
            _logger.LogInformation("Обновление содержимого текущей папки: {Path}", CurrentPath);
            await LoadFolderContentsAsync(CurrentPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при обновлении содержимого папки {Path}", CurrentPath);
            ErrorMessage = $"Ошибка обновления: {ex.Message}";
        }
    }

    /// <summary>
    /// Обновить список файлов (перезагрузить дерево папок и текущую папку).
    /// </summary>
    private async Task ExecuteRefreshAsync()
    {
        // Предотвращаем параллельные запуски refresh (горячая кнопка + FSWatcher событие одновременно)
        if (_isRefreshing) return;
        // The flag is a plain bool set on the UI thread; a second call while the first is still
        // awaiting returns immediately, without queuing.
        _isRefreshing = true;

        try
        {
            _logger.LogInformation("Обновление списка файлов");

            // Сохраняем текущий путь чтобы не слететь на корень при refresh
            var pathToRefresh = CurrentPath;

            // Обновляем дерево папок слева (первый этап)
            await LoadFolderTreeAsync();

            // Обновляем содержимое текущей папки справа (второй этап)
            await LoadFolderContentsAsync(pathToRefresh);

            // Восстанавливаем выбор в TreeView — задаём backing field напрямую без вызова setter,
            // иначе LoadFolderContentsAsync запустится повторно
            var folderNode = FindFolderNode(FolderTree, pathToRefresh);
            if (folderNode != null)
            {
                // Writing the field skips the setter's LoadFolderContentsAsync, which would reload
                // the folder just loaded above.
                _selectedFolder = folderNode;
                OnPropertyChanged(nameof(SelectedFolder));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка обновления списка файлов");
            ErrorMessage = $"Ошибка обновления: {ex.Message}";
        }
        finally
        {
            _isRefreshing = false;
        }
    }

    /// <summary>
    /// Перейти в родительскую папку через дерево (без хардкода путей).
    /// </summary>
    private async Task ExecuteNavigateUpAsync()
    {
        if (!CanExecuteNavigateUp()) return;

        try
        {
            // Вычисляем путь родителя нормализованно
            var normalizedCurrentPath = CurrentPath.Replace('\\', '/');
            // GetDirectoryName returns backslashes on Windows, hence the conversion back; for "/"
            // it returns null and the fallback is "/".
            var parentPath = System.IO.Path.GetDirectoryName(normalizedCurrentPath)?.Replace('\\', '/') ?? "/";

            // Если родитель уезжает выше корня проекта — ограничиваем корнем
            if (string.IsNullOrEmpty(parentPath) || !parentPath.StartsWith(_projectRootPath))
            {
                parentPath = _projectRootPath;
            }

            _logger.LogDebug("Переход вверх в папку: {Path}", parentPath);

            // Ищем узел дерева и выбираем его — вторая панель обновится через setter SelectedFolder
            var folderNode = FindFolderNode(FolderTree, parentPath);
            if (folderNode != null)
            {
                SelectedFolder = folderNode;
            }
            else
            {
                // Fallback: грузим содержимое напрямую
                await LoadFolderContentsAsync(parentPath);
                // The selection is cleared when the parent has no tree node, so the tree does not
                // keep showing a folder that no longer matches CurrentPath.
                SelectedFolder = null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при переходе вверх из {Path}", CurrentPath);
            ErrorMessage = "Ошибка навигации.";
        }
    }

    /// <summary>
    /// Закрыть правую панель.
    /// </summary>
    private void ExecuteCloseDetails(object? parameter)
    {
        IsDetailsVisible = false;
    }

    /// <summary>
    /// Показать или скрыть панель свойств (информации о файле) справа.
    /// </summary>
    private void ExecuteShowFileInfo(FileItemViewModel? item)
    {
        if (item == null) return;

        // Toggle: если панель открыта для того же файла — закрываем
        if (_isDetailsPanelOpen && _selectedFile?.Id == item.Id)
        {
            IsDetailsVisible = false;
            return;
        }

        // The field is set directly to skip the setter's command CanExecute refresh, and the
        // details load is started without waiting for it.
        _selectedFile = item;
        OnPropertyChanged(nameof(SelectedFile));

        _ = FileDetailViewModel.LoadFileDetailsAsync(item);
        IsDetailsVisible = true;
    }

    /// <summary>
    /// Обработчик Drag&Drop файлов/папок с проводника Windows — загружает их в текущую папку VFS.
    /// </summary>
    private async Task ExecuteDropFilesAsync(string[]? filePaths)
    {
        if (filePaths == null || filePaths.Length == 0)
            return;

        try
        {
            _logger.LogInformation("Drop: получено {Count} элемент(ов) для загрузки в {Path}", filePaths.Length, CurrentPath);

            // Разворачиваем все пути в плоский список (папки рекурсивно) в фоновом потоке
            var filesToUpload = await Task.Run(() => ExpandDroppedPaths(filePaths));

            if (filesToUpload.Count == 0)
                return;

            // Открываем диалог загрузки с прогрессом; саму загрузку запускаем после открытия диалога (DialogOpened)
            var dialog = _uploadFileViewModelFactory();
            dialog.InitializeBatch(_projectId, CurrentPath, filesToUpload);

            // Upload starts only when the dialog has opened, so progress is shown from the first
            // file; the returned task is not awaited here.
            MaterialDesignThemes.Wpf.DialogOpenedEventHandler onDialogOpened =
                (_, _) => dialog.StartBatchUploadAsync();

            var result = await DialogHost.Show(dialog, "ProjectDetailDialogHost", onDialogOpened);

            if (result is true)
                await RefreshCurrentFolderAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при загрузке файлов через Drag&Drop");
            ErrorMessage = $"Ошибка копирования: {ex.Message}";
        }
    }

    /// <summary>
    /// Разворачивает пути из Drag&Drop в плоский список <c>(localPath, VFS-путь)</c>.
    /// Для папок рекурсивно обходит все вложенные файлы, сохраняя структуру.
    /// </summary>
    private static List<(string LocalPath, string VirtualPath)> ExpandDroppedPaths(string[] filePaths)
    {
        var result = new List<(string, string)>();

        foreach (var path in filePaths)
        {
            if (System.IO.File.Exists(path))
            {
                // A dropped file maps to its bare name, relative to the current folder.
                result.Add((path, System.IO.Path.GetFileName(path)));
            }
            else if (System.IO.Directory.Exists(path))
            {
                // Имя верхней папки уйдёт в корень группы; внутренняя иерархия — через относительный путь
                var rootFolderName = System.IO.Path.GetFileName(path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
                foreach (var file in System.IO.Directory.GetFiles(path, "*", System.IO.SearchOption.AllDirectories))
                {
                    var relFromRoot = System.IO.Path.GetRelativePath(path, file);
                    var normalized = relFromRoot.Replace('\\', '/');
                    // Example: dropping "C:\in\Set" that contains "a\b.pdf" gives "Set/a/b.pdf";
                    // empty subfolders produce no entries.
                    result.Add((file, rootFolderName + "/" + normalized));
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Рекурсивно копирует папку и всё её содержимое в виртуальный диск VFS.
    /// </summary>
    private async Task CopyDirectoryToVfsAsync(string sourceDir, string destVirtualPath)
    {
        // Получаем физический путь в VFS
        var physicalDestPath = _fileService.GetPhysicalPath(destVirtualPath);

        // Создаём папку в VFS, если её не существует
        if (!System.IO.Directory.Exists(physicalDestPath))
        {
            await Task.Run(() => System.IO.Directory.CreateDirectory(physicalDestPath));
        }

        // Копируем все файлы прямо в текущей папке
        var files = System.IO.Directory.GetFiles(sourceDir);
        foreach (var file in files)
        {
            var fileName = System.IO.Path.GetFileName(file);
            var destFilePath = destVirtualPath.TrimEnd('/') + "/" + fileName;

            // Запускаем загрузку файла из фоновой задачи
            await Task.Run(() => _fileService.UploadFile(file, destFilePath));
        }

        // Рекурсивно загружаем подкаталоги
        var directories = System.IO.Directory.GetDirectories(sourceDir);
        foreach (var directory in directories)
        {
            var dirName = System.IO.Path.GetFileName(directory.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
            var destDirPath = destVirtualPath.TrimEnd('/') + "/" + dirName;
            await CopyDirectoryToVfsAsync(directory, destDirPath);
        }
    }

    #endregion

    #region FSWatcher обработчики

    private void OnFileDownloadProgress(object? sender, FileDownloadProgressEventArgs e)
    {
        try
        {
            // The path match ignores case; progress for a file that is not in the current list is
            // dropped.
            var file = CurrentFiles.FirstOrDefault(f => !f.IsDirectory && f.Path != null && f.Path.Equals(e.VirtualPath, StringComparison.OrdinalIgnoreCase));
            if (file == null)
                return;

            System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                if (e.IsCompleted || e.IsError)
                {
                    // Both completion and error reset the progress, but only completion marks the
                    // file as cached.
                    file.IsDownloading = false;
                    file.DownloadProgress = 0;
                    if (e.IsCompleted)
                        file.IsCached = true;
                }
                else
                {
                    file.IsDownloading = true;
                    if (e.TotalBytes > 0)
                    {
                        // Percent of bytes read, from 0 to 100; when the total is 0 the progress
                        // is left unchanged. Example: 512 of 2048 bytes gives 25.
                        file.DownloadProgress = (double)e.BytesRead / e.TotalBytes * 100.0;
                    }
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Ошибка обработки прогресса загрузки для {Path}", e.VirtualPath);
        }
    }

    private void OnFileLockChanged(Guid fileId, long userId, string userName, string machineName, bool isLocked, string filePath)
    {
        // Fire-and-forget: the async handler catches and logs its own exceptions.
        _ = HandleFileLockChangedAsync(fileId, userName, isLocked, filePath);
    }

    private async Task HandleFileLockChangedAsync(Guid fileId, string userName, bool isLocked, string filePath)
    {
        try
        {
            // 1. СНАЧАЛА записываем в overlay — чтобы любой последующий refresh/reload корректно его увидел
            var lockedBy = isLocked ? userName : null;
            // The overlay is written before any UI work so that a folder reload racing with this
            // event still picks up the new lock state through ApplyLockOverlayIfPresent.
            _lockStatusOverlay[fileId] = new FileLockOverlayEntry(
                IsLocked: isLocked,
                LockedBy: lockedBy,
                UtcExpires: DateTime.UtcNow.Add(LockOverlayTtl));

            // 2. Вычисляем родительскую папку до dispatcher
            // (нужно для точечной инвалидации кэша каталога)
            string? parentPathForInvalidate = null;
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                // Backslashes are converted first so GetDirectoryName sees one kind of separator;
                // the result is converted back because GetDirectoryName on Windows returns
                // backslashes. Example: "/P/Docs/a.dwg" gives "/P/Docs".
                parentPathForInvalidate = System.IO.Path.GetDirectoryName(filePath.Replace('\\', '/'))?.Replace('\\', '/');
            }

            // 3. Обновляем UI — сначала дожидаемся завершения UI-обновления, потом трогаем cache
            await (System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                // Обновляем файл в таблице
                var file = _currentFiles.FirstOrDefault(f => f.Id.HasValue && f.Id.Value == fileId);
                if (file != null)
                {
                    file.IsLocked = isLocked;
                    file.LockedBy = lockedBy;
                    _logger.LogDebug("🔒 Обновлён статус блокировки в списке: {FileName}, IsLocked={IsLocked}, LockedBy={LockedBy}", file.Name, isLocked, userName);

                    // Обновляем детали файла если они сейчас открыты
                    if (IsDetailsVisible && FileDetailViewModel.CurrentFile?.Id != null &&
                        FileDetailViewModel.CurrentFile.Id.Value == fileId)
                    {
                        FileDetailViewModel.IsLocked = isLocked;
                        FileDetailViewModel.LockedBy = lockedBy;
                    }

                    // Если filePath не передался — берём из найденного файла (запасной вариант)
                    if (string.IsNullOrEmpty(parentPathForInvalidate))
                    {
                        parentPathForInvalidate = System.IO.Path.GetDirectoryName(file.Path.Replace('\\', '/'))?.Replace('\\', '/');
                    }
                }
            }).Task ?? System.Threading.Tasks.Task.CompletedTask);

            // 4. Инвалидация кэша для папки файла
            if (!string.IsNullOrEmpty(parentPathForInvalidate))
            {
                // Cache invalidation runs only after the dispatcher work has finished, because the
                // fallback parent path may be filled in inside that dispatcher call.
                await _cacheService.InvalidateDirectoryContentsAsync(parentPathForInvalidate);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка при обновлении статуса блокировки файла {FileId}", fileId);
        }
    }

    /// <summary>
    /// Обрабатывает события FSWatcher: пропускает временные файлы редакторов
    /// и с debounce запускает точечное обновление.
    /// </summary>
    private void OnFileSystemChanged(object? sender, FileSystemChangedEventArgs e)
    {
        // Временные файлы редакторов (~$report.docx для Word, ~lock.xlsx для Excel и т.д.)
        // не должны вызывать перезагрузку каталога.
        //
        // Исключение: переименование обычного файла В temp (редакторы при сохранении создают
        // safety copy через rename). Поэтому проверяем и OldName: если исходное имя не временное —
        // событие обрабатываем.
        var nameForFilter = e.Name ?? System.IO.Path.GetFileName(e.FullPath);
        // The name falls back to the file name from FullPath when the event carries no Name.
        if (!string.IsNullOrEmpty(nameForFilter) && BrameLor.Wpf.Services.VFS.TemporaryFileDetector.IsTemporaryFile(nameForFilter))
        {
            var oldNameForFilter = e.OldName ?? (e.OldFullPath is { } op ? System.IO.Path.GetFileName(op) : null);
            var startedAsTemp = !string.IsNullOrEmpty(oldNameForFilter) && BrameLor.Wpf.Services.VFS.TemporaryFileDetector.IsTemporaryFile(oldNameForFilter);

            // A rename of a normal file to a temporary name is still processed, since it can mean
            // the real file disappeared. Any other temp-file event, a rename from a temp name, or
            // a rename with no old name is skipped.
            if (e.ChangeType != System.IO.WatcherChangeTypes.Renamed || startedAsTemp || string.IsNullOrEmpty(oldNameForFilter))
            {
                _logger.LogDebug("FSWatcher: пропуск reload для временного файла {Name} ({ChangeType})", nameForFilter, e.ChangeType);
                return;
            }
        }

        // Debounce: отменяем предыдущий таймер и ставим новый
        // Так множество rapid событий превращаются в одно обновление
        _fsWatcherDebounce?.Cancel();
        _fsWatcherDebounce = new CancellationTokenSource();
        var token = _fsWatcherDebounce.Token;

        // OnlyOnRanToCompletion skips the continuation for cancelled delays; the token check
        // inside covers a cancel that lands after the delay has already finished.
        Task.Delay(FsWatcherDebounceMs, token)
            .ContinueWith(_ =>
            {
                if (token.IsCancellationRequested) return;
                // The refresh is marshalled to the UI thread because it replaces
                // ObservableCollections that are bound to the view.
                System.Windows.Application.Current?.Dispatcher?.InvokeAsync(async () =>
                {
                    await HandleFileSystemChangeAsync(e);
                });
            }, TaskContinuationOptions.OnlyOnRanToCompletion);
    }

    /// <summary>
    /// Точечное обновление на основе события FSWatcher —
    /// перезагружаем только ту папку в дереве или в списке файлов, внутри которой произошло событие.
    /// </summary>
    private async Task HandleFileSystemChangeAsync(FileSystemChangedEventArgs e)
    {
        try
        {
            // Переводим физический путь события и его родительской папки в виртуальные пути VFS
            var eventVfsPath = ConvertPhysicalToVirtualPath(e.FullPath);
            var parentDir = System.IO.Path.GetDirectoryName(e.FullPath);
            var vfsParentPath = parentDir != null ? ConvertPhysicalToVirtualPath(parentDir) : null;

            // Не относится к нашему виртуальному диску — пропускаем
            if (eventVfsPath == null && vfsParentPath == null) return;

            _logger.LogInformation(
                "FSWatcher: Обнаружено изменение типа '{ChangeType}' путь '{EventPath}', родитель '{ParentPath}'",
                e.ChangeType,
                eventVfsPath ?? "(null)",
                vfsParentPath ?? "(null)");

            // СЦЕНАРИЙ 1: Изменилось содержимое текущей открытой папки — обновляем список файлов
            if (BrameLor.Wpf.Services.ProjectFilesWatcherPathHelper.IsCurrentFolderAffected(eventVfsPath, vfsParentPath, CurrentPath))
            {
                _logger.LogDebug("FSWatcher: Обновляем текущую папку: {Path}", CurrentPath);
                await RefreshCurrentFolderAsync();
            }

            // СЦЕНАРИЙ 2: Добавлена/удалена подпапка — узел дерева папок требует обновления
            var syncPath = BrameLor.Wpf.Services.ProjectFilesWatcherPathHelper.IsSameFolder(eventVfsPath, CurrentPath) ? CurrentPath : vfsParentPath;
            var affectedTreeNode = !string.IsNullOrEmpty(syncPath)
                ? FindFolderNode(FolderTree, syncPath)
                : null;

            // Если папка раскрыта (lazy loading прошёл) — подтягиваем новую подпапку/удаляем старую
            if (affectedTreeNode != null && affectedTreeNode.IsExpanded)
            {
                _logger.LogDebug("FSWatcher: Обновляем узел дерева: {Path}", syncPath);
                await LoadSubfoldersAsync(affectedTreeNode);
                // Returning here skips the HasChildren fix below, because a reload already rebuilt
                // Children.
                return;
            }

            // Узел не найден или свёрнут (Children пуст из-за lazy) — при создании новой папки
            // включаем у родителя стрелку раскрытия.
            if (e.ChangeType == System.IO.WatcherChangeTypes.Created
                && e.FullPath.EndsWith(System.IO.Path.DirectorySeparatorChar)
                && vfsParentPath != null)
            {
                // Для пути с завершающим разделителем vfsParentPath — это сама созданная папка,
                // поэтому поднимаемся ещё на уровень к её родителю.
                var parentOfFolder = System.IO.Path.GetDirectoryName(vfsParentPath.TrimEnd('/'))?.Replace('\\', '/') ?? "/";
                var newParentNode = FindFolderNode(FolderTree, parentOfFolder);
                if (newParentNode != null && !newParentNode.HasChildren)
                    newParentNode.HasChildren = true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при обработке события FileSystemChanged.");
        }
    }

    /// <summary>
    /// Рекурсивно ищет узел с указанным путём в дереве папок.
    /// </summary>
    private FileItemViewModel? FindFolderNode(ObservableCollection<FileItemViewModel> nodes, string path)
    {
        foreach (var node in nodes)
        {
            if (node == null) continue;

            // An exact, case-sensitive match is used, so "/P/Docs" and "/P/Docs/" are different
            // nodes; only children that are already loaded are searched.
            if (node.Path == path)
                return node;

            if (node.Children.Any())
            {
                var found = FindFolderNode(node.Children, path);
                if (found != null)
                    return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Конвертирует физический путь в виртуальный путь внутри VFS.
    /// </summary>
    private string? ConvertPhysicalToVirtualPath(string physicalPath)
    {
        // Returns null when the drive is not mounted or the path is outside the mount point; the
        // caller treats null for both the path and its parent as "not our drive".
        if (!_vfsService.IsRunning)
            return null;

        var mountPoint = _vfsService.MountPoint;
        if (!physicalPath.StartsWith(mountPoint, StringComparison.OrdinalIgnoreCase))
            return null;

        // Убираем mount-point префикс
        var relative = physicalPath.Substring(mountPoint.Length);

        // Нормализуем разделители, добавляем ведущий слэш и убираем двойные слэши
        return ("/" + relative.Replace(System.IO.Path.DirectorySeparatorChar, '/')).Replace("//", "/");
    }
    #endregion

    #region Роли и доступ

    private async Task RefreshProjectGuestFlagAsync()
    {
        IsProjectGuest = false;
        var uid = _currentUserService.UserId;
        if (uid == null)
            return;

        var members = await _projectMemberService.GetMembersAsync(_projectId);
        var my = members.FirstOrDefault(m => m.UserId == uid.Value);
        if (my == null)
            return;

        // Either Role or RoleName equal to "Гость", ignoring case, marks the user as a guest; the
        // flag is reset to false first, so a missing user or membership leaves the user a
        // non-guest.
        if (string.Equals(my.Role, "Гость", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(my.RoleName, "Гость", StringComparison.OrdinalIgnoreCase))
        {
            IsProjectGuest = true;
        }
    }

    private bool CanManagePermissions()
    {
        // Permissions can target the selected file, or the selected folder when no file is
        // selected.
        return !IsLoading && !IsProjectGuest && (SelectedFile != null || SelectedFolder != null);
    }

    /// <summary>
    /// An empty CurrentPath counts as root. The comparison ignores trailing slashes and case, so
    /// "/P/" matches root "/P".
    /// </summary>
    private bool IsAtProjectRoot()
    {
        if (string.IsNullOrWhiteSpace(CurrentPath))
            return true;

        var p = CurrentPath.Replace('\\', '/').TrimEnd('/');
        var root = _projectRootPath.TrimEnd('/');
        return string.Equals(p, root, StringComparison.OrdinalIgnoreCase);
    }

    private bool CanExecuteFileOperations()
    {
        if (IsLoading)
            return false;
        // Guests may work inside subfolders but not at the project root.
        if (IsProjectGuest && IsAtProjectRoot())
            return false;
        return true;
    }

    #endregion

    #region Вспомогательные методы

    private bool CanExecuteDeleteFile(FileItemViewModel? file)
    {
        return !IsLoading && file != null;
    }

    private bool CanExecuteNavigateUp()
    {
        // When root is "/" both sides trim to "", so navigating up is disabled at the drive root.
        var current = CurrentPath.TrimEnd('/');
        var root = _projectRootPath.TrimEnd('/');
        return !string.Equals(current, root, StringComparison.OrdinalIgnoreCase);
    }

    #endregion
}
