/*
 * Drives the upload dialog of a project folder in two modes. In single mode the user picks a file
 * with SelectFileCommand and sends it with UploadCommand. In batch mode the caller passes a list
 * to InitializeBatch and then calls StartBatchUploadAsync. Both paths join _targetPath with the
 * file's name into a slash-separated virtual path, run IFileService.UploadFile on the thread pool,
 * move UploadProgress, and on success close the "ProjectDetailDialogHost" DialogHost with true.
 * Initialize or InitializeBatch must run first, because ResetState is what sets the target path
 * and clears state left from the previous use of the dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using BrameLor.Wpf.Configuration;
using BrameLor.Wpf.Models;
using BrameLor.Wpf.Services;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BrameLor.Wpf.ViewModels.Projects.Files;

/// <summary>
/// ViewModel для диалога загрузки файла: файл загружается с исходным именем и расширением
/// в папку, выбранную пользователем.
/// </summary>
public class UploadFileViewModel : ViewModelBase
{
    private readonly IFileService _fileService;
    private readonly ISnackbarMessageQueue _snackbarMessageQueue;
    private readonly ILogger<UploadFileViewModel> _logger;
    /// <summary>
    /// Per-file size limit in bytes, shared by single selection and batch upload.
    /// </summary>
    private readonly long _maxFileSizeBytes;

    /// <summary>Идентификатор диалога в родительском ProjectDetailDialog.</summary>
    internal const string ProjectDetailDialogHostId = "ProjectDetailDialogHost";

    private Guid _projectId;
    /// <summary>
    /// Root of the project until Initialize or InitializeBatch sets the folder the user opened.
    /// </summary>
    private string _targetPath = "/";
    private string? _selectedFilePath;
    private string? _fileName;
    private long _fileSize;
    private bool _isUploading;
    private string? _errorMessage;
    /// <summary>
    /// Percent from 0 to 100 shown by the progress bar.
    /// </summary>
    private int _uploadProgress;

    /// <summary>
    /// Пакетный режим (из «Добавить» в браузере): файлы (источник, имя + относительный
    /// виртуальный путь) после выбора папки. Если пусто — одиночный режим.
    /// </summary>
    private List<(string SourcePath, string VirtualRelativePath)> _batchFiles = new();
    /// <summary>
    /// Counts only files that still existed when InitializeBatch ran, not every file the caller
    /// passed in.
    /// </summary>
    public int BatchTotal => _batchFiles.Count;
    /// <summary>Полный список выбранных файлов — для наглядного списка в диалоге.</summary>
    public System.Collections.ObjectModel.ObservableCollection<string> BatchFileNames { get; } = new();

    /// <summary>TRUE когда добавляем пачку: есть список файлов (так раскрывается панель со списком).</summary>
    public bool IsBatchMode => _batchFiles.Count > 0;

    /// <summary>Авто-загрузка уже стартовала (диалог может остаться открытым повторно).</summary>
    private bool _autoUploadStarted;

    public UploadFileViewModel(
        IFileService fileService,
        ISnackbarMessageQueue snackbarMessageQueue,
        IOptions<FileUploadSettings> uploadSettings,
        ILogger<UploadFileViewModel> logger)
    {
        _fileService = fileService;
        _snackbarMessageQueue = snackbarMessageQueue;
        _logger = logger;

        // A zero or negative setting falls back to 1024³ = 1 073 741 824 bytes (1 GiB), so the
        // limit is always positive.
        _maxFileSizeBytes = uploadSettings.Value.MaxFileSizeBytes > 0
            ? uploadSettings.Value.MaxFileSizeBytes
            : 1024L * 1024 * 1024;

        SelectFileCommand = new RelayCommand(_ => ExecuteSelectFile());
        // Whether Upload is enabled depends on SelectedFilePath and IsUploading, so the setters of
        // both raise RaiseCanExecuteChanged when their value changes.
        UploadCommand = new AsyncRelayCommand(ExecuteUploadAsync, CanExecuteUpload);
        CancelCommand = new RelayCommand(_ => ExecuteCancel());
    }

    public string? SelectedFilePath
    {
        get => _selectedFilePath;
        private set
        {
            // SetProperty returns true only on a real change, so the command is re-queried only
            // then.
            if (SetProperty(ref _selectedFilePath, value))
            {
                (UploadCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public string? FileName
    {
        get => _fileName;
        private set => SetProperty(ref _fileName, value);
    }

    public long FileSize
    {
        get => _fileSize;
        private set
        {
            if (SetProperty(ref _fileSize, value))
            {
                OnPropertyChanged(nameof(FormattedFileSize));
            }
        }
    }

    /// <summary>
    /// Binary units with one decimal, or two for gigabytes: for example 1536 gives "1.5 KB" and 5
    /// 242 880 gives "5.0 MB". The decimal separator follows the current culture.
    /// </summary>
    public string FormattedFileSize
    {
        get
        {
            if (FileSize < 1024)
            {
                return $"{FileSize} B";
            }

            if (FileSize < 1024 * 1024)
            {
                return $"{FileSize / 1024.0:F1} KB";
            }

            // 1024 * 1024 * 1024 equals 1 073 741 824, which still fits in int, so this comparison
            // does not overflow.
            if (FileSize < 1024 * 1024 * 1024)
            {
                return $"{FileSize / (1024.0 * 1024):F1} MB";
            }

            return $"{FileSize / (1024.0 * 1024 * 1024):F2} GB";
        }
    }

    public bool IsUploading
    {
        get => _isUploading;
        private set
        {
            if (SetProperty(ref _isUploading, value))
            {
                (UploadCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public int UploadProgress
    {
        get => _uploadProgress;
        private set => SetProperty(ref _uploadProgress, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    public ICommand SelectFileCommand { get; }

    public ICommand UploadCommand { get; }

    public ICommand CancelCommand { get; }

    /// <summary>
    /// Инициализация для одиночной загрузки из папки, открытой в проводнике.
    /// </summary>
    /// <param name="projectId">Идентификатор проекта.</param>
    /// <param name="targetPath">Путь назначения.</param>
    public void Initialize(Guid projectId, string targetPath)
    {
        // ResetState swaps the batch list without raising a notification, so IsBatchMode is raised
        // here to collapse the batch panel.
        ResetState(projectId, targetPath);
        OnPropertyChanged(nameof(IsBatchMode));
        _logger.LogDebug("Инициализация диалога загрузки: проект={ProjectId}, путь={Path}", projectId, targetPath);
    }

    /// <summary>
    /// Пакетный режим: загрузить все выбранные файлы (передаются после выбора папки).
    /// </summary>
    public void InitializeBatch(Guid projectId, string targetPath, IReadOnlyList<(string SourcePath, string VirtualRelativePath)> files)
    {
        ResetState(projectId, targetPath);
        // Files missing on disk are dropped now, so BatchTotal and the visible list show only
        // existing files. The loop still checks again, because a file can disappear before its
        // turn.
        _batchFiles = files.Where(f => File.Exists(f.SourcePath)).ToList();
        BatchFileNames.Clear();
        // The list shows the relative virtual path, including any subfolder prefix, not the local
        // source path.
        foreach (var b in _batchFiles) BatchFileNames.Add(b.VirtualRelativePath);
        OnPropertyChanged(nameof(IsBatchMode));
        OnPropertyChanged(nameof(BatchTotal));
        _logger.LogDebug("Пакетная загрузка: проект={ProjectId}, путь={Path}, файлов={Count}",
            projectId, targetPath, _batchFiles.Count);
    }

    /// <summary>Запустить пакетную загрузку (вызывать из code-behind после Show).</summary>
    public Task StartBatchUploadAsync() => UploadBatchAsync();

    /// <summary>
    /// Also resets _autoUploadStarted, which is the only way a new batch can start after an earlier
    /// one. The batch list is replaced with a new object rather than cleared.
    /// </summary>
    private void ResetState(Guid projectId, string targetPath)
    {
        _projectId = projectId;
        _targetPath = targetPath;
        SelectedFilePath = null;
        FileName = null;
        FileSize = 0;
        ErrorMessage = null;
        IsUploading = false;
        UploadProgress = 0;
        _batchFiles = new List<(string, string)>();
        BatchFileNames.Clear();
        _autoUploadStarted = false;
    }

    /// <summary>Пакетная загрузка всех выбранных файлов.</summary>
    private async Task UploadBatchAsync()
    {
        // Makes repeated calls no-ops, for example when the dialog is shown again. An empty list
        // means single mode, so nothing is done.
        if (_autoUploadStarted || _batchFiles.Count == 0) return;
        _autoUploadStarted = true;
        try
        {
            IsUploading = true;
            ErrorMessage = null;
            var success = 0;
            var issues = new List<string>();

            // Every iteration ends either with success++ or with exactly one entry added to
            // issues. So after the loop, success + issues.Count equals _batchFiles.Count.
            for (var i = 0; i < _batchFiles.Count; i++)
            {
                var (sourcePath, relativeName) = _batchFiles[i];
                // Reuses the file-name line as a counter, for example "АР/plan.pdf (2/5)".
                FileName = $"{relativeName} ({i + 1}/{_batchFiles.Count})";
                OnPropertyChanged(nameof(FileName));

                // Нет на диске — пропускаем наглядно, остальные файлы продолжают загружаться.
                if (!File.Exists(sourcePath))
                {
                    var msg = $"Файл «{relativeName}» пропущен: не найден на диске.";
                    _logger.LogWarning("Пропуск файла {File}: источник отсутствует", relativeName);
                    NotifyUser(msg, NotificationType.Error);
                    issues.Add(msg);
                    continue;
                }

                // Лимит на файл — до загрузки, с явным размером.
                var fi = new FileInfo(sourcePath);
                // Checked before upload so an oversized file costs no network traffic. The
                // snackbar shows only the limit, while the full message with both sizes goes into
                // issues.
                if (fi.Length > _maxFileSizeBytes)
                {
                    var msg = $"Файл «{relativeName}» пропущен: размер {FormatBytes(fi.Length)} превышает лимит {FormatBytes(_maxFileSizeBytes)}.";
                    _logger.LogWarning("Пропуск файла {File}: превышен лимит {Limit} байт", relativeName, _maxFileSizeBytes);
                    NotifyUser($"Файл слишком большой: лимит {FormatBytes(_maxFileSizeBytes)}.", NotificationType.Information);
                    issues.Add(msg);
                    continue;
                }

                // Progress reflects files already processed: before the third of five files (i =
                // 2) it shows 40.
                UploadProgress = (int)Math.Round(100.0 * i / _batchFiles.Count);

                // ТОЧНОЕ имя + расширение; подпапка-префикс сохраняется (АР/ВЗ/ЭПБ).
                var virtualPath = Path.Combine(_targetPath, relativeName).Replace("\\", "/");
                // Path.Combine joins with the platform separator, and backslashes are then turned
                // into "/". The upload runs through Task.Run so the blocking UploadFile call stays
                // off the UI thread.
                var uploadResult = await Task.Run(() => _fileService.UploadFile(sourcePath, virtualPath));
                if (uploadResult.Success)
                {
                    success++;
                }
                else
                {
                    // Ошибка сервера не теряется: имя файла и детали попадают в список проблем.
                    var details = uploadResult.ErrorMessage ?? "ошибка сервера";
                    var msg = $"Файл «{relativeName}» не загружен: {details}.";
                    _logger.LogWarning("Ошибка загрузки {File}: {Error}", relativeName, uploadResult.ErrorMessage);
                    NotifyUser($"«{relativeName}» не загружен.", NotificationType.Error);
                    issues.Add(msg);
                }
            }

            // The bar is pushed to 100 after the loop, and the short pause lets it be seen before
            // the result is shown.
            UploadProgress = 100;
            await Task.Delay(300);
            // A single success is enough to close the dialog with true, even if other files
            // failed.
            if (success > 0)
            {
                if (issues.Count > 0)
                {
                    // For example, with 3 of 5 uploaded the report starts "Загружено 3 из 5. Не
                    // загружено: 2." and then lists each issue on its own line. The extra 1.2 s
                    // delay keeps the report visible before the dialog closes.
                    var report = $"Загружено {success} из {_batchFiles.Count}. Не загружено: {issues.Count}."
                        + Environment.NewLine + string.Join(Environment.NewLine, issues);
                    ErrorMessage = report; // видно во вьюхе перед закрытием диалога
                    NotifyUser($"Загружено {success} из {_batchFiles.Count}. Часть файлов пропущена — см. диалог.", NotificationType.Information);
                    await Task.Delay(1200); // фоллбэк-Snackbar успевает увидеться, затем закрытие
                }
                CloseProjectDetailDialog(true);
            }
            else
            {
                // With no successes the dialog stays open and ErrorMessage lists every issue. The
                // generic text is used only when issues is empty.
                ErrorMessage = issues.Count > 0
                    ? string.Join(Environment.NewLine, issues)
                    : "Не удалось загрузить ни одного файла.";
                NotifyUser(issues.Count > 0
                    ? $"Не загружено ни одного файла ({issues.Count})."
                    : "Не удалось загрузить ни одного файла.", NotificationType.Error);
            }
        }
        catch (Exception ex)
        {
            // An exception from any step stops the remaining files; files already sent stay
            // uploaded.
            _logger.LogError(ex, "Ошибка пакетной загрузки");
            ErrorMessage = "Ошибка загрузки: " + ex.Message;
            NotifyUser(ErrorMessage, NotificationType.Error);
        }
        finally
        {
            // _autoUploadStarted stays true, so the same batch cannot be restarted without
            // ResetState.
            IsUploading = false;
        }
    }

    private void ExecuteSelectFile()
    {
        try
        {
            // CheckFileExists and CheckPathExists make the dialog itself reject names that do not
            // exist.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Выберите файл для загрузки",
                Filter = "Все файлы (*.*)|*.*",
                CheckFileExists = true,
                CheckPathExists = true
            };

            if (dialog.ShowDialog() == true)
            {
                var info = new FileInfo(dialog.FileName);
                // An oversized file clears the selection, so UploadCommand becomes disabled and
                // the earlier choice cannot be uploaded by mistake.
                if (info.Length > _maxFileSizeBytes)
                {
                    ErrorMessage = $"Файл слишком большой ({FormatBytes(info.Length)}). Максимум {FormatBytes(_maxFileSizeBytes)}.";
                    NotifyUser($"Файл слишком большой: лимит {FormatBytes(_maxFileSizeBytes)}.", NotificationType.Information);
                    SelectedFilePath = null;
                    FileName = null;
                    FileSize = 0;
                    return;
                }

                // Setting the path last among the three still enables the command, because
                // FileName and FileSize are set right after and in the same handler.
                SelectedFilePath = dialog.FileName;
                FileName = info.Name;
                FileSize = info.Length;
                ErrorMessage = null;

                _logger.LogDebug("Выбран файл: {FileName}, размер={Size}", FileName, FileSize);
            }
        }
        catch (Exception ex)
        {
            // Catches errors thrown by the dialog or by FileInfo while reading the chosen file.
            _logger.LogError(ex, "Ошибка выбора файла");
            ErrorMessage = "Ошибка выбора файла: " + ex.Message;
        }
    }

    private async Task ExecuteUploadAsync()
    {
        // The guard duplicates CanExecuteUpload, because Execute can be called directly without
        // checking CanExecute.
        if (string.IsNullOrEmpty(SelectedFilePath) || string.IsNullOrEmpty(FileName))
        {
            return;
        }

        try
        {
            IsUploading = true;
            ErrorMessage = null;
            UploadProgress = 0;

            _logger.LogInformation("Загрузка файла: {FileName} в {Path}", FileName, _targetPath);

            // Чтение с диска — асинхронно, чтобы не фризить UI.
            byte[] content;
            using (var sourceStream = File.OpenRead(SelectedFilePath))
            {
                content = new byte[sourceStream.Length];
                await sourceStream.ReadAsync(content, 0, (int)sourceStream.Length);
            }

            // 30% marks the end of the local read. The bar then jumps to 100 only after the server
            // responds.
            UploadProgress = 30;

            // FileName comes from FileInfo.Name, so the file keeps its exact name and extension
            // inside the target folder.
            var virtualPath = Path.Combine(_targetPath, FileName).Replace("\\", "/");
            var uploadResult = await Task.Run(() => _fileService.UploadFile(SelectedFilePath, virtualPath));
            // A failed result is turned into an exception so that one catch block handles logging,
            // ErrorMessage and the snackbar for every failure.
            if (!uploadResult.Success)
                throw new Exception(
                    uploadResult.ErrorMessage ?? "Произошла неизвестная ошибка при загрузке файла.");

            UploadProgress = 100;

            _logger.LogInformation("Файл успешно загружен: {Path}", virtualPath);

            // Небольшая задержка, чтобы показать 100% прогресс.
            await Task.Delay(500);

            CloseProjectDetailDialog(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка загрузки файла: {FileName}", FileName);
            ErrorMessage = "Не удалось загрузить файл: " + ex.Message;
            NotifyUser($"«{FileName}»: {ex.Message}", NotificationType.Error);
        }
        finally
        {
            IsUploading = false;
            // Runs after success as well, but by then the dialog has already been closed at the
            // previous step.
            UploadProgress = 0;
        }
    }

    private bool CanExecuteUpload()
    {
        // Uploading is allowed only with a chosen file and no upload in progress, which blocks
        // double clicks.
        return !string.IsNullOrEmpty(SelectedFilePath) && !IsUploading;
    }

    private void ExecuteCancel()
    {
        _logger.LogDebug("Отмена загрузки файла");
        // False as the dialog result lets the caller tell a cancel apart from a successful upload.
        CloseProjectDetailDialog(false);
    }

    /// <summary>
    /// Закрывает диалог загрузки в родительском ProjectDetailDialog.
    /// </summary>
    /// <param name="success">Признак успешного добавления.</param>
    private void CloseProjectDetailDialog(bool success)
    {
        // IsDialogOpen prevents a second close when the host is already closed. If the host with
        // this id is not registered, DialogHost throws InvalidOperationException, which is logged
        // at Debug and otherwise ignored.
        Action close = () =>
        {
            try
            {
                if (DialogHost.IsDialogOpen(ProjectDetailDialogHostId))
                {
                    DialogHost.Close(ProjectDetailDialogHostId, success);
                }
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogDebug(ex, "DialogHost {Id} недоступен — закрытие пропущено", ProjectDetailDialogHostId);
            }
        };

        // When called from a background thread, the close is sent synchronously to the UI
        // dispatcher. Without Application.Current, or when already on the UI thread, it runs
        // directly.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(close);
            return;
        }

        close();
    }

    /// <summary>
    /// Показывает уведомление пользователю.
    /// </summary>
    private void NotifyUser(string message, NotificationType type)
    {
        // Uses the same dispatcher pattern as closing the dialog, so the snackbar queue is only
        // touched from the UI thread when a dispatcher exists.
        Action enqueue = () =>
            _snackbarMessageQueue.Enqueue(new NotificationMessage(message, type));

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(enqueue);
            return;
        }

        enqueue();
    }

    /// <summary>
    /// Форматирует размер в человекочитаемых единицах.
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        // Thresholds are inclusive, and "0.##" drops trailing zeros: 1 073 741 824 gives "1 ГБ",
        // 1536 gives "1.5 КБ" (with the culture's separator), and 1023 gives "1023 байт".
        if (bytes >= 1024L * 1024 * 1024)
        {
            return $"{bytes / (1024.0 * 1024 * 1024):0.##} ГБ";
        }

        if (bytes >= 1024 * 1024)
        {
            return $"{bytes / (1024.0 * 1024):0.##} МБ";
        }

        if (bytes >= 1024)
        {
            return $"{bytes / 1024.0:0.##} КБ";
        }

        return $"{bytes} байт";
    }
}
