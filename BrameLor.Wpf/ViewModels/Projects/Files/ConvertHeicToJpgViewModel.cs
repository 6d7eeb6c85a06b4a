/*
 * Lets the user gather HEIC/HEIF images from a folder or from picked files and convert the
 * selected ones to JPG through IHeicConversionService, optionally deleting the originals. Files
 * reach HeicFiles only through AddOrUpdateHeicItem, either from the folder scan or from the file
 * dialog. The folder scan runs in the background and pushes its list changes back through the
 * dispatcher. Each item's selection toggles feed RefreshSelectionCounts, which keeps the count,
 * the button label and ConvertCommand's availability in step. ExecuteConvertAsync sends the
 * selected items as one batch, shows progress text, then writes per-file statuses and a summary
 * back, and IsConverting gates conversion and adding files while a batch runs.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Services.Images;

namespace BrameLor.Wpf.ViewModels.Projects.Files
{
    public class ConvertHeicToJpgViewModel : ViewModelBase
    {
        private readonly IHeicConversionService _heicConversionService;
        private readonly IFileService _fileService;
        private readonly ILogger<ConvertHeicToJpgViewModel> _logger;
        /// <summary>
        /// Holds either a virtual project path starting with "/" (set by Initialize) or a physical
        /// path chosen in the folder dialog; ResolveFolderPaths tells the two apart by that leading
        /// slash.
        /// </summary>
        private string _selectedFolderPath;
        private string _selectedFolderDisplayPath;
        private bool _deleteOriginalAfterConversion;
        private bool _isConverting;
        private bool _isScanningFolder;
        private string _errorMessage;
        private HeicConversionResult _conversionResult;
        private string _progressText;
        private string _projectName = "";
        /// <summary>
        /// Virtual path compared against each file during a scan; it is cleared once that scan has
        /// filled the list.
        /// </summary>
        private string _preselectedHeicVirtualPath;

        public ConvertHeicToJpgViewModel(
            IHeicConversionService heicConversionService,
            IFileService fileService,
            ILogger<ConvertHeicToJpgViewModel> logger)
        {
            _heicConversionService = heicConversionService;
            _fileService = fileService;
            _logger = logger;

            HeicFiles = new ObservableCollection<HeicFileListItemViewModel>();

            // SelectFolderCommand has no CanExecute predicate, so only AddFilesCommand and
            // ConvertCommand are disabled while IsConverting is true.
            SelectFolderCommand = new RelayCommand(_ => ExecuteSelectFolder());
            AddFilesCommand = new RelayCommand(_ => ExecuteAddFiles(), _ => !IsConverting);
            ConvertCommand = new AsyncRelayCommand(ExecuteConvertAsync, CanExecuteConvert);
            CancelCommand = new RelayCommand(_ => ExecuteCancel());

            Title = "Конвертация HEIC в JPG";
        }

        /// <summary>
        /// Sets the project context after construction; a given current folder becomes the selected
        /// folder and is scanned at once without awaiting, and the scan reports its own errors
        /// through ErrorMessage.
        /// </summary>
        public void Initialize(Guid projectId, string projectName, string currentFolderPath = null, string preselectedHeicVirtualPath = null)
        {
            _projectName = projectName;
            _preselectedHeicVirtualPath = preselectedHeicVirtualPath;

            if (!string.IsNullOrEmpty(currentFolderPath))
            {
                _selectedFolderPath = currentFolderPath;
                SelectedFolderDisplayPath = currentFolderPath;
                _ = ScanFolderForHeicFilesAsync();
            }
        }

        public ObservableCollection<HeicFileListItemViewModel> HeicFiles { get; }

        public string SelectedFolderDisplayPath
        {
            get => _selectedFolderDisplayPath;
            private set => SetProperty(ref _selectedFolderDisplayPath, value);
        }

        public bool DeleteOriginalAfterConversion
        {
            get => _deleteOriginalAfterConversion;
            set => SetProperty(ref _deleteOriginalAfterConversion, value);
        }

        public bool IsConverting
        {
            get => _isConverting;
            private set
            {
                // Besides ConvertCommand's own notification, this asks WPF's CommandManager to
                // requery, so that predicates reading IsConverting, such as AddFilesCommand's, are
                // evaluated again.
                if (SetProperty(ref _isConverting, value))
                {
                    ((AsyncRelayCommand)ConvertCommand)?.RaiseCanExecuteChanged();
                    CommandManager.InvalidateRequerySuggested();
                }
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

        public HeicConversionResult ConversionResult
        {
            get => _conversionResult;
            private set
            {
                // ResultSummary is computed from _conversionResult, so it is re-notified whenever
                // the result is replaced, including when it is cleared to null.
                if (SetProperty(ref _conversionResult, value))
                    OnPropertyChanged(nameof(ResultSummary));
            }
        }

        public string ProgressText
        {
            get => _progressText;
            private set => SetProperty(ref _progressText, value);
        }

        /// <summary>
        /// Recounted on every read; the list items own the selection state, so
        /// RefreshSelectionCounts raises the change notifications for this property.
        /// </summary>
        public int SelectedHeicCount => HeicFiles.Count(f => f.IsSelected);

        public string ConvertButtonLabel =>
            $"Конвертировать ({SelectedHeicCount})";

        /// <summary>
        /// Builds a comma-joined line that leaves out skipped and failed counts of zero, e.g.
        /// SuccessCount 3, SkippedCount 1, FailedCount 0 gives "Создано JPG: 3, пропущено: 1";
        /// deleted originals appear only while DeleteOriginalAfterConversion is on and their count
        /// is positive.
        /// </summary>
        public string ResultSummary
        {
            get
            {
                if (_conversionResult == null)
                    return null;
                var parts = new System.Collections.Generic.List<string>
                {
                    $"Создано JPG: {_conversionResult.SuccessCount}"
                };
                if (_conversionResult.SkippedCount > 0)
                    parts.Add($"пропущено: {_conversionResult.SkippedCount}");
                if (_conversionResult.FailedCount > 0)
                    parts.Add($"ошибок: {_conversionResult.FailedCount}");
                if (DeleteOriginalAfterConversion && _conversionResult.DeletedOriginalCount > 0)
                    parts.Add($"удалено оригиналов: {_conversionResult.DeletedOriginalCount}");
                return string.Join(", ", parts);
            }
        }

        public ICommand SelectFolderCommand { get; }
        public ICommand AddFilesCommand { get; }
        public ICommand ConvertCommand { get; }
        public ICommand CancelCommand { get; }

        private void ExecuteSelectFolder()
        {
            try
            {
                string initialPath;
                try
                {
                    // The dialog opens at the selected folder, or at the project root
                    // "/{projectName}" when none is selected, mapped to a physical path; any
                    // exception from that mapping falls back to My Documents.
                    var folderToUse = _selectedFolderPath ?? $"/{_projectName}";
                    initialPath = _fileService.GetPhysicalPath(folderToUse);
                }
                catch
                {
                    initialPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                }

                using var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = "Выберите папку с файлами HEIC / HEIF",
                    UseDescriptionForTitle = true,
                    ShowNewFolderButton = false,
                    InitialDirectory = initialPath
                };

                if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The chosen path is physical, so ResolveFolderPaths gives these files no
                    // virtual path unless it starts with "/"; the old result is cleared so its
                    // summary does not show against the new list.
                    _selectedFolderPath = folderBrowserDialog.SelectedPath;
                    SelectedFolderDisplayPath = folderBrowserDialog.SelectedPath;
                    ErrorMessage = null;
                    ConversionResult = null;
                    _ = ScanFolderForHeicFilesAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка при выборе папки для HEIC");
                ErrorMessage = "Ошибка при выборе папки: " + ex.Message;
            }
        }

        private void ExecuteAddFiles()
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Выберите файлы HEIC / HEIF",
                    Filter = "HEIC / HEIF|*.heic;*.HEIF;*.heif;*.HEIF|Все файлы|*.*",
                    Multiselect = true
                };

                if (dialog.ShowDialog() != true)
                    return;

                // Picks whose physical path is already listed (compared case-insensitively) are
                // skipped by AddOrUpdateHeicItem, and files added here carry no virtual path.
                ErrorMessage = null;
                foreach (var path in dialog.FileNames)
                    AddOrUpdateHeicItem(path, null);

                RefreshSelectionCounts();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка при добавлении HEIC файлов");
                ErrorMessage = "Ошибка при выборе файлов: " + ex.Message;
            }
        }

        private async Task ScanFolderForHeicFilesAsync()
        {
            if (string.IsNullOrEmpty(_selectedFolderPath))
                return;

            IsScanningFolder = true;
            ErrorMessage = null;
            // The list is cleared on the UI thread before the background work starts, and every
            // later addition goes through Dispatcher.Invoke because a WPF-bound
            // ObservableCollection is changed on the UI thread.
            HeicFiles.Clear();

            try
            {
                await Task.Run(() =>
                {
                    // Path resolution and directory enumeration run off the UI thread; a folder
                    // that does not exist only sets an error and leaves the list empty.
                    var (physicalFolder, folderVirtualPath) = ResolveFolderPaths(_selectedFolderPath);
                    if (!Directory.Exists(physicalFolder))
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            ErrorMessage = "Выбранная папка не существует или недоступна.");
                        return;
                    }

                    // Keeps only paths that IsHeicExtension accepts and sorts them
                    // case-insensitively, so the list order does not depend on the file system's
                    // enumeration order.
                    var heicPaths = Directory.EnumerateFiles(physicalFolder)
                        .Where(MagickHeicConversionService.IsHeicExtension)
                        .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (heicPaths.Count == 0)
                        {
                            ErrorMessage = "В выбранной папке не найдено файлов HEIC / HEIF.";
                            return;
                        }

                        foreach (var p in heicPaths)
                        {
                            string virtualPath = null;
                            // Files get virtual paths only when the folder resolved to a virtual
                            // base, e.g. folder "/Proj/Photos" with IMG_1.heic gives
                            // "/Proj/Photos/IMG_1.heic".
                            if (folderVirtualPath != null)
                                virtualPath = CombineVirtualPath(folderVirtualPath, Path.GetFileName(p));

                            bool forceSelected = !string.IsNullOrEmpty(_preselectedHeicVirtualPath)
                                && string.Equals(virtualPath, _preselectedHeicVirtualPath, StringComparison.OrdinalIgnoreCase);

                            AddOrUpdateHeicItem(p, virtualPath, forceSelected);
                        }

                        // Cleared so this comparison happens only in this scan and not after the
                        // user picks another folder.
                        _preselectedHeicVirtualPath = null;
                        RefreshSelectionCounts();
                    });
                });
            }
            catch (Exception ex)
            {
                // Exceptions from the background work, such as a failing GetPhysicalPath or
                // enumeration, surface here after the await, and IsScanningFolder is reset in
                // either case.
                _logger.LogError(ex, "Ошибка сканирования папки HEIC");
                ErrorMessage = "Ошибка при сканировании: " + ex.Message;
            }
            finally
            {
                IsScanningFolder = false;
            }
        }

        /// <summary>
        /// A path starting with "/" is treated as virtual: it is mapped to a physical folder and
        /// kept, without a trailing slash, as the virtual base. Any other path goes through
        /// GetPhysicalPath, or is used as-is if that throws, and gets a null virtual path. For
        /// example "C:\Photos" yields the mapped path or "C:\Photos" itself, paired with null.
        /// </summary>
        private (string physical, string folderVirtualPath) ResolveFolderPaths(string folderPath)
        {
            if (folderPath.StartsWith("/"))
                return (_fileService.GetPhysicalPath(folderPath), folderPath.TrimEnd('/'));

            try
            {
                var physical = _fileService.GetPhysicalPath(folderPath);
                var virtualPath = folderPath.StartsWith("/") ? folderPath.TrimEnd('/') : null;
                return (physical, virtualPath);
            }
            catch
            {
                return (folderPath, null);
            }
        }

        /// <summary>
        /// TrimEnd avoids a doubled slash: "/Proj/" and "a.heic" give "/Proj/a.heic".
        /// </summary>
        private static string CombineVirtualPath(string folderVirtual, string fileName)
            => folderVirtual.TrimEnd('/') + "/" + fileName;

        /// <summary>
        /// An entry with the same physical path, compared case-insensitively, is left as it is, so
        /// rescans and repeated picks never duplicate items; new items start selected and show size
        /// 0 if the file does not exist.
        /// </summary>
        private void AddOrUpdateHeicItem(string physicalPath, string virtualPath, bool forceSelected = false)
        {
            if (HeicFiles.Any(f => string.Equals(f.PhysicalPath, physicalPath, StringComparison.OrdinalIgnoreCase)))
                return;

            var fi = new FileInfo(physicalPath);
            var item = new HeicFileListItemViewModel(
                physicalPath,
                virtualPath,
                fi.Name,
                fi.Exists ? fi.Length : 0
            )
            {
                // По умолчанию выбираем все найденные файлы
                IsSelected = true
            };
            // Each item reports its selection toggles back here, so the count, the label and
            // Convert's availability follow checkbox changes.
            item.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(HeicFileListItemViewModel.IsSelected))
                    RefreshSelectionCounts();
            };
            HeicFiles.Add(item);
        }

        private void RefreshSelectionCounts()
        {
            OnPropertyChanged(nameof(SelectedHeicCount));
            OnPropertyChanged(nameof(ConvertButtonLabel));
            ((AsyncRelayCommand)ConvertCommand)?.RaiseCanExecuteChanged();
        }

        private async Task ExecuteConvertAsync()
        {
            // Takes a snapshot of the selected items so that toggles made during the await change
            // neither what is sent nor what statuses are matched against.
            var selected = HeicFiles.Where(f => f.IsSelected).ToList();
            if (selected.Count == 0)
            {
                ErrorMessage = "Выберите хотя бы один файл для конвертации.";
                return;
            }

            // The previous result, error and progress are cleared first, so the UI shows only this
            // run.
            IsConverting = true;
            ErrorMessage = null;
            ConversionResult = null;
            ProgressText = null;

            try
            {
                var inputs = selected.Select(f => new HeicConversionInput
                {
                    PhysicalPath = f.PhysicalPath,
                    VirtualPath = f.VirtualPath
                }).ToList();

                // Progress<T> is built here on the UI thread, so its callbacks run there and may
                // set ProgressText directly; item 2 of 5 named b.heic shows "Файл 2 из 5: b.heic".
                var progress = new Progress<HeicConversionProgress>(p =>
                {
                    ProgressText = $"Файл {p.CurrentIndex} из {p.TotalCount}: {p.CurrentFileName}";
                });

                _logger.LogInformation(
                    "Запуск конвертации {Count} HEIC, удаление оригиналов={Delete}",
                    inputs.Count, DeleteOriginalAfterConversion);

                // The delete flag is read once here, so toggling it during the run does not change
                // this batch.
                var result = await _heicConversionService.ConvertBatchAsync(
                    inputs,
                    DeleteOriginalAfterConversion,
                    progress);

                ConversionResult = result;

                // Отметить статусы в списке
                foreach (var item in result.Items)
                {
                    // Result items are matched back to the snapshot by source path,
                    // case-insensitively; unmatched items are ignored, and a null message falls
                    // back to the status name.
                    var file = selected.FirstOrDefault(s =>
                        string.Equals(s.PhysicalPath, item.SourcePath, StringComparison.OrdinalIgnoreCase));
                    if (file != null)
                        file.StatusMessage = item.Message ?? item.Status.ToString();
                }

                OnPropertyChanged(nameof(ResultSummary));

                // A general error is shown only when nothing succeeded; partial failures show up
                // in the summary and in per-file statuses.
                if (result.FailedCount > 0 && result.SuccessCount == 0)
                    ErrorMessage = "Не удалось сконвертировать выбранные файлы.";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка пакетной конвертации HEIC");
                ErrorMessage = "Ошибка конвертации: " + ex.Message;
            }
            finally
            {
                // Runs even if the service throws, so Convert and Add files are always re-enabled
                // and the progress line is cleared.
                IsConverting = false;
                ProgressText = null;
            }
        }

        private bool CanExecuteConvert()
        {
            return !IsConverting && SelectedHeicCount > 0;
        }

        private void ExecuteCancel()
        {
            // Closes the hosting dialog with no result parameter.
            DialogHost.CloseDialogCommand.Execute(null, null);
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the largest unit is reached, then
        /// prints up to two decimals in the current culture: 1536 gives 1.5 КБ, and 2^40 bytes
        /// stays in ГБ as 1024 ГБ.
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
