/*
 * Backs the project edit dialog. LoadProject fills the fields from an existing project, and
 * SaveCommand sends the name and description to the project service under the stored id. On
 * success the change is announced in the snackbar, broadcast through the update notifier, and the
 * dialog on the "ProjectDetailDialogHost" host closes with true. IsSaving and the save command's
 * enabled state are kept in step, so a second save cannot start while one is running.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using BrameLor.Wpf.Models;
using BrameLor.Wpf.Services;
using BrameLor.Application.Projects.Common;
using MaterialDesignThemes.Wpf;

namespace BrameLor.Wpf.ViewModels.Projects
{
    public class EditProjectViewModel : ViewModelBase
{
    private string _projectName = "";
    private string _projectDescription = "";
    private readonly IProjectService _projectService;
    private readonly ISnackbarMessageQueue _snackbarMessageQueue;
    private readonly IProjectUpdateNotifier _projectUpdateNotifier;
    private Guid _projectId;
    private bool _isSaving;

    public string ProjectName
    {
        get => _projectName;
        set
        {
            // The command state is refreshed only when SetProperty reports a change, so it tracks
            // real edits of the name.
            if (SetProperty(ref _projectName, value))
            {
                ((AsyncRelayCommand)SaveCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public string ProjectDescription
    {
        get => _projectDescription;
        set => SetProperty(ref _projectDescription, value);
    }

    public bool IsSaving
    {
        get => _isSaving;
        private set => SetProperty(ref _isSaving, value);
    }

    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    public EditProjectViewModel(
        IProjectService projectService,
        ISnackbarMessageQueue snackbarMessageQueue,
        IProjectUpdateNotifier projectUpdateNotifier)
    {
        _projectService = projectService;
        _snackbarMessageQueue = snackbarMessageQueue;
        _projectUpdateNotifier = projectUpdateNotifier;
        SaveCommand = new AsyncRelayCommand(SaveProjectAsync, CanSave);
        CancelCommand = new RelayCommand(_ => Cancel());
    }

    public void LoadProject(ProjectDto project)
    {
        // The id stored here is the one SaveProjectAsync sends, so this should be called before
        // the dialog is shown; a null description becomes an empty string.
        _projectId = project.Id;
        ProjectName = project.Name;
        ProjectDescription = project.Description ?? "";
    }

    private bool CanSave()
    {
        // A blank name and a save that is still running both disable the command.
        return !string.IsNullOrWhiteSpace(ProjectName) && !IsSaving;
    }

    private async Task SaveProjectAsync()
    {
        // The enabled state is refreshed right after IsSaving changes because CanSave reads it;
        // this disables the button before the first await.
        IsSaving = true;
        ((AsyncRelayCommand)SaveCommand).RaiseCanExecuteChanged();

        try
        {
            var request = new UpdateProjectRequest(
                ProjectName,
                ProjectDescription);

            // Обновляем проект
            var success = await _projectService.UpdateProjectAsync(_projectId, request);

            if (success)
            {
                // Показываем сообщение об успешном обновлении
                _snackbarMessageQueue.Enqueue(new NotificationMessage(
                    $"Проект '{ProjectName}' успешно обновлен.",
                    NotificationType.Success));
                
                // Обновляем все представления с обновленным проектом
                _projectUpdateNotifier.NotifyProjectUpdated(new ProjectModel
                {
                    Id = _projectId,
                    Name = ProjectName,
                    Description = ProjectDescription
                });
                
                // Закрываем диалог с результатом true
                DialogHost.Close("ProjectDetailDialogHost", true);
            }
            else
            {
                // Показываем сообщение об ошибке
                _snackbarMessageQueue.Enqueue(new NotificationMessage(
                    "Не удалось обновить проект. Попробуйте снова.",
                    NotificationType.Error));
            }
        }
        catch (Exception ex)
        {
            // Показываем сообщение об ошибке
            _snackbarMessageQueue.Enqueue(new NotificationMessage(
                $"Ошибка при обновлении проекта: {ex.Message}",
                NotificationType.Error));
        }
        finally
        {
            // Resetting in finally re-enables the command alike after success, a false result or
            // an exception.
            IsSaving = false;
            ((AsyncRelayCommand)SaveCommand).RaiseCanExecuteChanged();
        }
    }

    private void Cancel()
    {
        // Закрываем диалог с результатом false
        DialogHost.Close("ProjectDetailDialogHost", false);
    }
}
}
