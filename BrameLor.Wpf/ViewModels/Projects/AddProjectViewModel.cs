/*
 * Backs the new-project dialog. The bound form fields feed a create request that SaveCommand sends
 * to the project service. A non-null result is broadcast through the update notifier, announced in
 * the snackbar queue and closes the dialog with true. The Name setter is the only place that
 * refreshes both the validation message and the save command's enabled state, so every change to
 * the name must go through it. A failure leaves the dialog open with an error message, and Cancel
 * closes it with false.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Models;
using MaterialDesignThemes.Wpf;

namespace BrameLor.Wpf.ViewModels.Projects
{
    public class AddProjectViewModel : ViewModelBase
{
    private string _name = "";
    private string _description = "";
    private string _department = "";
    private DateTime? _dueDate;
    private readonly IProjectService _projectService;
    private readonly ISnackbarMessageQueue _messageQueue;
    private readonly IProjectUpdateNotifier _projectUpdateNotifier;
    private string? _validationError;
    
    public string Name
    {
        get => _name;
        set
        {
            // This runs on every assignment, even an unchanged one, so ValidationError and the
            // command state are recalculated each time; a whitespace-only name such as "   "
            // counts as empty.
            SetProperty(ref _name, value);
            // Обновляем состояние команды сохранения
            ValidationError = string.IsNullOrWhiteSpace(_name) ? "Название проекта не может быть пустым" : null;
            ((AsyncRelayCommand)SaveCommand).RaiseCanExecuteChanged();
        }
    }
    
    public string? ValidationError
    {
        get => _validationError;
        private set => SetProperty(ref _validationError, value);
    }
    
    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }
    
    public string Department
    {
        get => _department;
        set => SetProperty(ref _department, value);
    }
    
    public DateTime? DueDate
    {
        get => _dueDate;
        set => SetProperty(ref _dueDate, value);
    }
    
    public string? SelectedProjectTemplate { get; set; }
    public ObservableCollection<string> ProjectTemplates { get; } = new()
    {
        "Шаблон А",
        "Шаблон Б",
        "Шаблон В"
    };
    
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }
    
    public AddProjectViewModel(
        IProjectService projectService,
        ISnackbarMessageQueue messageQueue,
        IProjectUpdateNotifier projectUpdateNotifier)
    {
        _projectService = projectService;
        _messageQueue = messageQueue;
        _projectUpdateNotifier = projectUpdateNotifier;
        // The enable check reads Name, which is why the Name setter calls RaiseCanExecuteChanged
        // after each change.
        SaveCommand = new AsyncRelayCommand(SaveProjectAsync, CanSaveProject);
        CancelCommand = new RelayCommand(_ => Cancel());
    }
    
    private bool CanSaveProject()
    {
        return !string.IsNullOrWhiteSpace(Name);
    }
    
    private async Task SaveProjectAsync()
    {
        // The enable check is repeated because the command can still be executed directly while
        // the name is blank; in that case nothing is sent and no message appears.
        if (!CanSaveProject())
            return;
            
        // Создаем запрос на создание проекта
        var request = new CreateProjectRequest(
            Name: Name,
            Description: Description,
            Priority: 1);
            
        try
        {
            // Отправляем запрос на создание проекта
            var result = await _projectService.CreateProjectAsync(request);
                
            // A null result counts as a failed create, and the dialog stays open so the user can
            // try again.
            if (result != null)
            {
                // Обновляем список проектов через сервис уведомлений
                _projectUpdateNotifier.NotifyProjectAdded(result);
                
                // Показываем уведомление об успешном создании
                _messageQueue.Enqueue(new NotificationMessage(
                    $"Проект '{result.Name}' успешно создан.",
                    NotificationType.Success));
                
                // Закрываем диалог с результатом true
                DialogHost.CloseDialogCommand.Execute(true, null);
            }
            else
            {
                // Показываем сообщение об ошибке
                _messageQueue.Enqueue(new NotificationMessage(
                    "Не удалось создать проект. Проверьте подключение и попробуйте снова.",
                    NotificationType.Error));
            }
        }
        catch (Exception ex)
        {
            // Показываем сообщение об ошибке
            _messageQueue.Enqueue(new NotificationMessage(
                $"Ошибка при создании проекта: {ex.Message}",
                NotificationType.Error));
        }
    }
    
    private void Cancel()
    {
        // Закрываем диалог с результатом false
        DialogHost.CloseDialogCommand.Execute(false, null);
    }
}
}
