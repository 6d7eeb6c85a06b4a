/*
 * Drives a dialog that gathers .sig and .p7s files from one folder and merges them through
 * ISignatureMergeService into a single .sig file. A folder comes either from Initialize or from
 * the folder browser; both store it and start ScanFolderForSigFilesAsync. That scan maps the
 * folder to a physical path on a worker thread, has the service analyze each file, and fills
 * SigFiles on the dispatcher. MergeCommand is enabled only while no merge runs, at least two
 * analyzed files are valid and an output name is set, and ExecuteMergeAsync reports back through
 * MergeResult and ErrorMessage.
 */
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Services.Signatures;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.ViewModels.Projects.Files
{
    /// <summary>
    /// ViewModel диалога объединения ПОДПИСЕЙ (.sig / .p7s).
    /// </summary>
    public class MergeSignaturesViewModel : ViewModelBase
    {
        private readonly ISignatureMergeService _signatureMergeService;
        private readonly IFileService _fileService;
        private readonly ILogger<MergeSignaturesViewModel> _logger;

        private Guid _projectId;
        /// <summary>
        /// Holds either a project path from Initialize or a physical path picked in the dialog;
        /// both readers try GetPhysicalPath first and fall back when it throws.
        /// </summary>
        private string _selectedFolderVirtualPath;
        private string _selectedFolderDisplayPath;
        private string _outputFileName = "";
        private bool _isMerging;
        private bool _isScanningFolder;
        private string _errorMessage;
        private SignatureMergeResult _mergeResult;
        private string _projectName = "";

        public MergeSignaturesViewModel(
            ISignatureMergeService signatureMergeService,
            IFileService fileService,
            ILogger<MergeSignaturesViewModel> logger)
        {
            _signatureMergeService = signatureMergeService;
            _fileService = fileService;
            _logger = logger;

            SigFiles = new ObservableCollection<SignatureFileInfo>();

            SelectFolderCommand = new RelayCommand(_ => ExecuteSelectFolder());
            // CanExecuteMerge reads a computed count and private state, so the setters below and
            // the scan call RaiseCanExecuteChanged to make the command re-query it.
            MergeCommand = new AsyncRelayCommand(ExecuteMergeAsync, CanExecuteMerge);
            CancelCommand = new RelayCommand(_ => ExecuteCancel());

            Title = "Объединение подписей";
            // Goes through the OutputFileName setter, so a name such as merged_ followed by a
            // yyyyMMdd_HHmmss stamp is in place from the start.
            GenerateDefaultOutputFileName();
        }

        /// <summary>
        /// Sets the project used for the dialog's default start folder; when a folder is passed,
        /// the scan is started without awaiting, and its exceptions are caught inside the scan.
        /// </summary>
        public void Initialize(Guid projectId, string projectName, string currentFolderPath = null)
        {
            _projectId = projectId;
            _projectName = projectName;

            if (!string.IsNullOrEmpty(currentFolderPath))
            {
                _selectedFolderVirtualPath = currentFolderPath;
                SelectedFolderDisplayPath = currentFolderPath;
                _ = ScanFolderForSigFilesAsync();
            }
        }

        public string SelectedFolderDisplayPath
        {
            get => _selectedFolderDisplayPath;
            private set
            {
                // SetProperty returns true only on an actual change, so CanExecuteChanged is
                // raised only then.
                if (SetProperty(ref _selectedFolderDisplayPath, value))
                    (MergeCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        public string OutputFileName
        {
            get => _outputFileName;
            set
            {
                if (SetProperty(ref _outputFileName, value))
                    (MergeCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        public ObservableCollection<SignatureFileInfo> SigFiles { get; }

        public bool IsMerging
        {
            get => _isMerging;
            private set
            {
                if (SetProperty(ref _isMerging, value))
                    (MergeCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        public bool IsScanningFolder
        {
            get => _isScanningFolder;
            private set => SetProperty(ref _isScanningFolder, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set => SetProperty(ref _errorMessage, value);
        }

        public SignatureMergeResult MergeResult
        {
            get => _mergeResult;
            private set => SetProperty(ref _mergeResult, value);
        }

        public ICommand SelectFolderCommand { get; }
        public ICommand MergeCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Recomputed on every read; only the scan raises its change notification, after filling
        /// SigFiles.
        /// </summary>
        public int ValidSigFilesCount => SigFiles.Count(f => f.IsValid);

        // ==================================================================
        // ВЫБОР ПАПКИ
        // ==================================================================

        private void ExecuteSelectFolder()
        {
            try
            {
                string initialDir;
                try
                {
                    // Before any folder is chosen, the dialog starts at the path mapped from
                    // /projectName; any mapping failure falls back to the user's Documents folder.
                    var currentPath = _selectedFolderVirtualPath ?? $"/{_projectName}";
                    initialDir = _fileService.GetPhysicalPath(currentPath);
                }
                catch
                {
                    initialDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                }

                using var folderDialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = "Выберите папку с файлами подписей (.sig / .p7s)",
                    UseDescriptionForTitle = true,
                    ShowNewFolderButton = false,
                    InitialDirectory = initialDir
                };

                if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var selectedFolderPath = folderDialog.SelectedPath;
                    _selectedFolderVirtualPath = selectedFolderPath;
                    SelectedFolderDisplayPath = selectedFolderPath;
                    // Clears the previous error and merge result so they are not shown against the
                    // newly chosen folder.
                    ErrorMessage = null;
                    MergeResult = null;
                    _ = ScanFolderForSigFilesAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка при выборе папки");
                ErrorMessage = $"Ошибка при выборе папки: {ex.Message}";
            }
        }

        // ==================================================================
        // СКАНИРОВАНИЕ ПАПКИ — ищем .sig и .p7s
        // ==================================================================

        private async Task ScanFolderForSigFilesAsync()
        {
            if (string.IsNullOrEmpty(_selectedFolderVirtualPath))
                return;

            IsScanningFolder = true;
            ErrorMessage = null;
            // Cleared on the UI thread before the worker starts, so rows from a previous folder
            // disappear even if the new scan fails.
            SigFiles.Clear();

            try
            {
                await Task.Run(() =>
                {
                    string physicalPath;
                    try
                    {
                        // If the service cannot map the stored value, for example a physical path
                        // from the dialog, it is used as a physical path unchanged.
                        physicalPath = _fileService.GetPhysicalPath(_selectedFolderVirtualPath);
                    }
                    catch
                    {
                        physicalPath = _selectedFolderVirtualPath;
                    }

                    if (!Directory.Exists(physicalPath))
                    {
                        // The dispatcher is needed because this runs inside Task.Run; the return
                        // only leaves the lambda, and the finally block still resets
                        // IsScanningFolder.
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            ErrorMessage = "Выбранная папка не существует или недоступна.");
                        return;
                    }

                    // Ищем и .sig, и .p7s
                    var sigPaths = Directory.GetFiles(physicalPath, "*.sig")
                        .Concat(Directory.GetFiles(physicalPath, "*.p7s"))
                        .OrderBy(f => f)
                        .ToList();

                    // Both patterns are combined and sorted by full path, so SigFiles lists the
                    // files in a fixed order; finding none ends the scan with a message.
                    if (sigPaths.Count == 0)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            ErrorMessage = "В выбранной папке не найдено файлов подписей (.sig / .p7s).");
                        return;
                    }

                    // Детальный анализ каждого файла
                    var analysisResults = _signatureMergeService.AnalyzeSigFiles(sigPaths);

                    // Results, including invalid files, are added on the UI thread so
                    // collection-change notifications reach listeners there; the count
                    // notification and CanExecuteChanged follow because neither updates by itself.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        foreach (var info in analysisResults)
                            SigFiles.Add(info);

                        OnPropertyChanged(nameof(ValidSigFilesCount));
                        (MergeCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();

                        // Invalid files stay listed: three files with one valid give a count of 1,
                        // so the merge stays disabled and this message says why.
                        if (ValidSigFilesCount < 2)
                            ErrorMessage = "Для объединения необходимо минимум 2 корректных файла подписей (.sig / .p7s).";
                    });
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка при сканировании папки");
                // Exceptions from the worker, such as from Directory.GetFiles or AnalyzeSigFiles,
                // surface here through the awaited task.
                ErrorMessage = $"Ошибка при сканировании: {ex.Message}";
            }
            finally
            {
                IsScanningFolder = false;
            }
        }

        // ==================================================================
        // ОБЪЕДИНЕНИЕ ПОДПИСЕЙ
        // ==================================================================

        private async Task ExecuteMergeAsync()
        {
            // The IsMerging setter disables MergeCommand for the whole run; the finally block
            // re-enables it, even after an early return.
            IsMerging = true;
            ErrorMessage = null;
            MergeResult = null;

            try
            {
                var validFiles = SigFiles.Where(f => f.IsValid).Select(f => f.FilePath).ToList();

                // Rechecked because Execute can be called without consulting CanExecute; the list
                // keeps the sorted order of SigFiles.
                if (validFiles.Count < 2)
                {
                    ErrorMessage = "Для объединения необходимо минимум 2 корректных файла подписей (.sig / .p7s).";
                    return;
                }

                // Output goes into the folder of the first valid file, with .sig appended whatever
                // the input extensions: name abc and first file C:\data\a.p7s give
                // C:\data\abc.sig.
                var folderPath = Path.GetDirectoryName(validFiles[0]);
                var outputFile = Path.Combine(folderPath, $"{OutputFileName}.sig");

                // An existing file, including an input with the same name, stops the merge instead
                // of being overwritten.
                if (File.Exists(outputFile))
                {
                    ErrorMessage = $"Файл '{OutputFileName}.sig' уже существует в папке. Измените имя выходного файла.";
                    return;
                }

                _logger.LogInformation("Запуск объединения {Count} файлов подписей (.sig/.p7s) в {Output}", validFiles.Count, outputFile);

                // The merge runs off the UI thread; the assignments after the await resume on the
                // caller's context.
                var result = await Task.Run(() =>
                    _signatureMergeService.Merge(validFiles, outputFile));

                // Kept even on failure, and the service's own error text is then copied to
                // ErrorMessage.
                MergeResult = result;

                if (!result.IsSuccess)
                {
                    ErrorMessage = result.ErrorMessage;
                    return;
                }

                _logger.LogInformation("Объединение завершено: {Signers} подписантов, {Certs} сертификатов",
                    result.TotalSignersCount, result.TotalCertificatesCount);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка при объединении подписей");
                ErrorMessage = $"Ошибка при объединении: {ex.Message}";
            }
            finally
            {
                IsMerging = false;
            }
        }

        private bool CanExecuteMerge()
        {
            // Whitespace-only names count as empty, so such a name keeps the command disabled.
            return !IsMerging
                && ValidSigFilesCount >= 2
                && !string.IsNullOrWhiteSpace(OutputFileName);
        }

        private void ExecuteCancel()
        {
            // With a null target the routed command starts from the focused element, so it closes
            // the DialogHost that contains it.
            DialogHost.CloseDialogCommand.Execute(null, null);
        }

        private void GenerateDefaultOutputFileName()
        {
            OutputFileName = $"merged_{DateTime.Now:yyyyMMdd_HHmmss}";
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or the largest unit is reached: 1536
        /// gives order 1 and 1.5, shown as "1.5 КБ" with the current culture's decimal separator.
        /// Values of 0 or less skip the loop and show in bytes, and sizes past gigabytes stay in
        /// ГБ.
        /// </summary>
        public static string FormatFileSize(long bytes)
        {
            string[] sizes = { "Б", "КБ", "МБ", "ГБ" };
            int order = 0;
            double size = bytes;

            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size /= 1024;
            }

            return $"{size:0.##} {sizes[order]}";
        }
    }
}
