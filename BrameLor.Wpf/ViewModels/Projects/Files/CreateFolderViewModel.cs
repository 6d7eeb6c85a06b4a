/*
 * Backs a dialog for creating a subfolder under a virtual project path. The typed name is checked
 * for invalid file-name characters and a short list of reserved device names. The joined path is
 * then passed to IFileService.CreateFolder on a background thread. Initialize sets the parent path
 * and resets state before each use, and the dialog closes with true on success and false on
 * cancel, while any error keeps it open with ErrorMessage set.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.Logging;
using BrameLor.Wpf.Services;

namespace BrameLor.Wpf.ViewModels.Projects.Files
{
    public class CreateFolderViewModel : ViewModelBase
    {
        private readonly IFileService _fileService;
        private readonly ILogger<CreateFolderViewModel> _logger;
        private Guid _projectId;
        private string _folderName = "";
        private string _errorMessage;
        private bool _isCreating;
        /// <summary>
        /// Virtual parent path; it defaults to the root, which ExecuteCreateAsync refuses.
        /// </summary>
        private string _parentPath = "/";

        public CreateFolderViewModel(IFileService fileService, ILogger<CreateFolderViewModel> logger)
        {
            _fileService = fileService;
            _logger = logger;

            CreateCommand = new AsyncRelayCommand(ExecuteCreateAsync, () => CanExecuteCreate());
            CancelCommand = new RelayCommand(_ => ExecuteCancel());
        }

        public string FolderName
        {
            get => _folderName;
            set
            {
                // Editing the name clears a stale error and re-checks whether Create may run.
                if (SetProperty(ref _folderName, value))
                {
                    ErrorMessage = null;
                    ((AsyncRelayCommand)CreateCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set => SetProperty(ref _errorMessage, value);
        }

        public bool IsCreating
        {
            get => _isCreating;
            private set
            {
                if (SetProperty(ref _isCreating, value))
                    ((AsyncRelayCommand)CreateCommand)?.RaiseCanExecuteChanged();
            }
        }

        public ICommand CreateCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Resets every field, so one instance can be reused for repeated dialogs.
        /// </summary>
        public void Initialize(Guid projectId, string parentPath)
        {
            _projectId = projectId;
            _parentPath = parentPath;
            FolderName = "";
            ErrorMessage = null;
            IsCreating = false;

            _logger.LogDebug("Инициализация диалога создания папки: проект={ProjectId}, путь={Path}",
                projectId, parentPath);
        }

        private async Task ExecuteCreateAsync()
        {
            try
            {
                // Validation failures return before IsCreating is set; the finally block still
                // runs and leaves IsCreating false.
                if (!ValidateFolderName())
                    return;

                IsCreating = true;
                ErrorMessage = null;

                // Normalises the parent to forward slashes with a leading slash, e.g. "Proj\Sub"
                // becomes "/Proj/Sub"; null or blank becomes "/", which is then rejected.
                var basePath = string.IsNullOrWhiteSpace(_parentPath) ? "/" : _parentPath.Replace('\\', '/');
                if (!basePath.StartsWith("/"))
                    basePath = "/" + basePath.TrimStart('/');

                if (basePath == "/")
                {
                    ErrorMessage = "Нельзя создавать папки в корне. Перейдите внутрь папки проекта и повторите.";
                    return;
                }

                // The name is trimmed of spaces and slashes before joining: parent "/Proj/Sub/"
                // with name " Raw " gives "/Proj/Sub/Raw".
                var newFolderPath = basePath.TrimEnd('/') + "/" + FolderName.Trim().Trim('/');

                _logger.LogInformation("Создание папки: {Path}", newFolderPath);

                await Task.Run(() => _fileService.CreateFolder(newFolderPath));

                _logger.LogInformation("Папка успешно создана: {Path}", newFolderPath);
                // Closing with true tells the caller a folder was created; on an exception the
                // dialog stays open and shows the message.
                DialogHost.CloseDialogCommand.Execute(true, null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка создания папки: {FolderName}", FolderName);
                ErrorMessage = "Не удалось создать папку: " + ex.Message;
            }
            finally
            {
                IsCreating = false;
            }
        }

        private bool ValidateFolderName()
        {
            if (string.IsNullOrWhiteSpace(FolderName))
            {
                ErrorMessage = "Введите имя папки";
                return false;
            }

            var invalidChars = Path.GetInvalidFileNameChars();
            foreach (var c in FolderName)
            {
                if (Array.IndexOf(invalidChars, c) >= 0)
                {
                    ErrorMessage = $"Имя папки содержит недопустимый символ: '{c}'";
                    return false;
                }
            }

            // Compared case-insensitively on the untrimmed name, so only exact matches of the
            // listed names are rejected.
            var lower = FolderName.ToLowerInvariant();
            if (lower is "con" or "prn" or "aux" or "nul" or "com1" or "com2" or "lpt1" or "lpt2")
            {
                ErrorMessage = "'" + FolderName + "' - зарезервированное имя системы";
                return false;
            }

            return true;
        }

        private bool CanExecuteCreate()
        {
            // Mirrors the first validation rule so the button is disabled for a blank name or
            // while a creation runs.
            return !string.IsNullOrWhiteSpace(FolderName) && !IsCreating;
        }

        private void ExecuteCancel()
        {
            _logger.LogDebug("Отмена создания папки");
            DialogHost.CloseDialogCommand.Execute(false, null);
        }
    }
}
