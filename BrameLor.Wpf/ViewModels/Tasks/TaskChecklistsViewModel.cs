/*
 * Keeps an editable, observable copy of one task's checklists and their items, and sends each user
 * edit to IChecklistService. LoadChecklistsAsync has to run first: it records the task id that the
 * add-checklist and progress-notification paths check, and it builds the groups and items with
 * completion handlers attached. Add, rename, delete and edit actions run through commands bound
 * from the view, and each catches service exceptions and shows them in the snackbar queue instead
 * of throwing. Toggling an item's IsCompleted saves it at once, and a failed save flips the value
 * back under a guard flag so the revert is not saved again.
 */
using System.Collections.ObjectModel;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Models;
using System.Windows.Input;
using BrameLor.Wpf.Views.Dialogs;
using MaterialDesignThemes.Wpf;
using BrameLor.Wpf.ViewModels;

namespace BrameLor.Wpf.ViewModels.Tasks;

public class TaskChecklistsViewModel : ViewModelBase
{
    private readonly IChecklistService _checklistService;
    /// <summary>
    /// Optional; when null, progress notifications are skipped and everything else works the same.
    /// </summary>
    private readonly ITaskUpdateNotifier? _taskUpdateNotifier;
    private readonly ISnackbarMessageQueue _snackbarMessageQueue;
    /// <summary>
    /// Guid.Empty until LoadChecklistsAsync runs; starting or confirming a new checklist and
    /// sending progress notifications do nothing while it is empty.
    /// </summary>
    private Guid _taskId;
    
    private ObservableCollection<ChecklistGroup> _checklists = [];
    private bool _isAddingChecklist;
    private string _newChecklistTitle = string.Empty;
    /// <summary>
    /// Set only while SaveItemCompletionAsync flips IsCompleted back after a failed save. The
    /// item's PropertyChanged handler re-enters SaveItemCompletionAsync synchronously, and that
    /// call returns at once while the flag is set.
    /// </summary>
    private bool _isRevertingItemCompletion;

    public TaskChecklistsViewModel(
        IChecklistService checklistService,
        ISnackbarMessageQueue snackbarMessageQueue,
        ITaskUpdateNotifier? taskUpdateNotifier = null)
    {
        _checklistService = checklistService ?? throw new ArgumentNullException(nameof(checklistService));
        _snackbarMessageQueue = snackbarMessageQueue ?? throw new ArgumentNullException(nameof(snackbarMessageQueue));
        _taskUpdateNotifier = taskUpdateNotifier;

        // Команды для чек-листов
        AddChecklistCommand = new RelayCommand(_ => StartAddingChecklist());
        ConfirmAddChecklistCommand = new AsyncRelayCommand(ConfirmAddChecklistAsync);
        CancelAddChecklistCommand = new RelayCommand(_ => CancelAddChecklist());

        // Parameters are cast with as, so a wrong parameter type arrives as null and the target
        // method's null check ignores it.
        RenameChecklistCommand = new RelayCommand(checklist => StartRenamingChecklist(checklist as ChecklistGroup));
        // The generic commands pass the bound CommandParameter as object; each target method casts
        // it and returns early when it is not the expected type.
        SaveChecklistTitleCommand = new AsyncRelayCommand<object>(SaveChecklistTitleAsync!);
        CancelChecklistRenamingCommand = new RelayCommand(checklist => CancelChecklistRenaming(checklist as ChecklistGroup));

        DeleteChecklistCommand = new AsyncRelayCommand<object>(DeleteChecklistAsync!);

        AddChecklistItemCommand = new RelayCommand(checklist => StartAddingItem(checklist as ChecklistGroup));
        ConfirmAddItemCommand = new AsyncRelayCommand<object>(ConfirmAddItemAsync!);
        CancelAddItemCommand = new RelayCommand(checklist => CancelAddItem(checklist as ChecklistGroup));

        EditChecklistItemCommand = new RelayCommand(item => StartEditingChecklistItem(item as ChecklistItem));
        SaveChecklistItemCommand = new AsyncRelayCommand<object>(SaveChecklistItemAsync!);
        CancelItemEditingCommand = new RelayCommand(item => CancelItemEditing(item as ChecklistItem));

        DeleteChecklistItemCommand = new AsyncRelayCommand<object>(DeleteChecklistItemAsync!);
    }

    public ObservableCollection<ChecklistGroup> Checklists
    {
        get => _checklists;
        set => SetProperty(ref _checklists, value);
    }

    public bool IsAddingChecklist
    {
        get => _isAddingChecklist;
        set => SetProperty(ref _isAddingChecklist, value);
    }

    public string NewChecklistTitle
    {
        get => _newChecklistTitle;
        set => SetProperty(ref _newChecklistTitle, value);
    }

    // Команды для чек-листов
    public ICommand AddChecklistCommand { get; }
    public ICommand ConfirmAddChecklistCommand { get; }
    public ICommand CancelAddChecklistCommand { get; }

    public ICommand RenameChecklistCommand { get; }
    public ICommand SaveChecklistTitleCommand { get; }
    public ICommand CancelChecklistRenamingCommand { get; }

    public ICommand DeleteChecklistCommand { get; }

    public ICommand AddChecklistItemCommand { get; }
    public ICommand ConfirmAddItemCommand { get; }
    public ICommand CancelAddItemCommand { get; }

    public ICommand EditChecklistItemCommand { get; }
    public ICommand SaveChecklistItemCommand { get; }
    public ICommand CancelItemEditingCommand { get; }

    public ICommand DeleteChecklistItemCommand { get; }

    // --- Методы для работы с чек-листами ---

    public async Task LoadChecklistsAsync(Guid taskId)
    {
        _taskId = taskId;
        // Cleared in finally, so the loading state ends even when the fetch throws.
        IsLoading = true;

        try
        {
            var checklists = await _checklistService.GetChecklistsByTaskIdAsync(taskId);

            // The collection is cleared in place only after the fetch has succeeded, so bindings
            // to this instance stay valid and a failed fetch leaves the previous checklists on
            // screen.
            Checklists.Clear();
            foreach (var checklist in checklists)
            {
                var checklistGroup = new ChecklistGroup
                {
                    Id = checklist.Id,
                    TaskId = checklist.TaskId,
                    Title = checklist.Title
                };

                // Items are shown sorted by Order, for example Orders 2, 0, 1 are added as 0, 1,
                // 2; the service's Title becomes the item's Text.
                foreach (var item in checklist.Items.OrderBy(i => i.Order))
                {
                    var checklistItem = new ChecklistItem
                    {
                        Id = item.Id,
                        ChecklistId = item.ChecklistId,
                        Text = item.Title,
                        IsCompleted = item.IsCompleted,
                        Order = item.Order
                    };
                    // The completion handler below is attached after the initializer has set
                    // IsCompleted, so loaded values are not saved back; only later toggles reach
                    // SaveItemCompletionAsync.
                    checklistGroup.SubscribeToItemChanges(checklistItem);

                    // Подписываемся на изменения состояния IsCompleted через PropertyChanged
                    checklistItem.PropertyChanged += async (s, e) =>
                    {
                        if (e.PropertyName == nameof(ChecklistItem.IsCompleted))
                        {
                            if (s is ChecklistItem changedItem)
                            {
                                await SaveItemCompletionAsync(changedItem);
                            }
                        }
                    };

                    checklistGroup.Items.Add(checklistItem);
                }

                Checklists.Add(checklistGroup);
            }
        }
        catch (Exception ex)
        {
            // Groups added before the failure stay in the collection.
            ShowErrorSnackbar($"Ошибка загрузки чек-листов: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void StartAddingChecklist()
    {
        if (_taskId == Guid.Empty) return;

        // Prefills a default title that the user can overwrite before confirming.
        NewChecklistTitle = "Новый чек-лист";
        IsAddingChecklist = true;
    }

    private async Task ConfirmAddChecklistAsync()
    {
        // A blank or whitespace-only title returns without leaving add mode.
        if (_taskId == Guid.Empty || string.IsNullOrWhiteSpace(NewChecklistTitle))
        {
            return;
        }

        try
        {
            // The trimmed title is both sent and shown, for example "  Plan " becomes "Plan".
            var title = NewChecklistTitle.Trim();
            // The local group is created only after the service returns the new id, so on failure
            // nothing is added and add mode stays open with the typed title.
            var checklistId = await _checklistService.CreateChecklistAsync(_taskId, title);

            var newChecklist = new ChecklistGroup
            {
                Id = checklistId,
                TaskId = _taskId,
                Title = title
            };

            Checklists.Add(newChecklist);
            NewChecklistTitle = string.Empty;
            IsAddingChecklist = false;
        }
        catch (Exception ex)
        {
            ShowErrorSnackbar($"Ошибка создания чек-листа: {ex.Message}");
        }
    }

    private void CancelAddChecklist()
    {
        NewChecklistTitle = string.Empty;
        IsAddingChecklist = false;
    }

    private void StartRenamingChecklist(ChecklistGroup? checklist)
    {
        if (checklist != null)
        {
            checklist.IsEditingTitle = true;
        }
    }

    private async Task SaveChecklistTitleAsync(object parameter)
    {
        var checklist = parameter as ChecklistGroup;
        if (checklist == null) return;

        try
        {
            // Title is edited in place through binding, so the text checked and sent is what the
            // group holds now; a blank title keeps the group in edit mode.
            if (string.IsNullOrWhiteSpace(checklist.Title))
            {
                ShowErrorSnackbar("Название чек-листа не может быть пустым");
                return;
            }

            await _checklistService.UpdateChecklistAsync(checklist.Id, checklist.Title);
            // Edit mode ends only after a successful save; on failure the edited title stays open
            // for correction.
            checklist.IsEditingTitle = false;
        }
        catch (Exception ex)
        {
            ShowErrorSnackbar($"Ошибка сохранения названия чек-листа: {ex.Message}");
        }
    }

    private void CancelChecklistRenaming(ChecklistGroup? checklist)
    {
        if (checklist != null)
        {
            // Cancel reverts the title through the group before leaving edit mode.
            checklist.RestoreOriginalTitle();
            checklist.IsEditingTitle = false;
        }
    }

    private async Task DeleteChecklistAsync(object parameter)
    {
        var checklist = parameter as ChecklistGroup;
        if (checklist == null) return;

        try
        {
            // The confirmation dialog opens on the "RootDialog" host with an anonymous object
            // carrying the Title and Message it displays.
            var result = await MaterialDesignThemes.Wpf.DialogHost.Show(
                new ConfirmDialogView
                {
                    DataContext = new { Title = "Удаление чек-листа", Message = $"Вы уверены, что хотите удалить чек-лист \"{checklist.Title}\"?\nВсе элементы будут удалены безвозвратно." }
                },
                "RootDialog");

            // Only a boolean true result deletes; false, null or any other result leaves
            // everything as is.
            if (result is bool accepted && accepted)
            {
                // The service delete runs before local removal, so a failure keeps the checklist
                // visible.
                await _checklistService.DeleteChecklistAsync(checklist.Id);
                Checklists.Remove(checklist);
            }
        }
        catch (Exception ex)
        {
            ShowErrorSnackbar($"Ошибка удаления чек-листа: {ex.Message}");
        }
    }

    // --- Методы для работы с элементами чек-листов ---

    private void StartAddingItem(ChecklistGroup? checklist)
    {
        if (checklist == null) return;

        // Clears text left over from an earlier add before the input is shown.
        checklist.NewItemText = string.Empty;
        checklist.IsAddingItem = true;
    }

    private async Task ConfirmAddItemAsync(object parameter)
    {
        var checklist = parameter as ChecklistGroup;
        if (checklist == null) return;

        // Blank text is ignored and the input stays open.
        if (string.IsNullOrWhiteSpace(checklist.NewItemText))
        {
            return;
        }

        try
        {
            var text = checklist.NewItemText.Trim();
            var itemId = await _checklistService.AddChecklistItemAsync(checklist.Id, text);

            // The new Order is one past the current maximum, or 0 for an empty list: Orders 0, 1,
            // 4 give 5, and no items give -1 + 1 = 0. It is computed locally after the service
            // call and not sent to it.
            var maxOrder = checklist.Items.Any() ? checklist.Items.Max(i => i.Order) : -1;
            var newItem = new ChecklistItem
            {
                Id = itemId,
                ChecklistId = checklist.Id,
                Text = text,
                IsCompleted = false,
                Order = maxOrder + 1
            };
            checklist.SubscribeToItemChanges(newItem);

            // Подписываемся на изменения состояния IsCompleted через PropertyChanged
            newItem.PropertyChanged += async (s, e) =>
            {
                if (e.PropertyName == nameof(ChecklistItem.IsCompleted))
                {
                    if (s is ChecklistItem changedItem)
                    {
                        await SaveItemCompletionAsync(changedItem);
                    }
                }
            };

            checklist.Items.Add(newItem);
            // Only the text is cleared; IsAddingItem stays true so another item can be typed right
            // away.
            checklist.NewItemText = string.Empty;
            NotifyTaskChecklistProgressChanged();
        }
        catch (Exception ex)
        {
            ShowErrorSnackbar($"Ошибка добавления пункта: {ex.Message}");
        }
    }

    private void CancelAddItem(ChecklistGroup? checklist)
    {
        if (checklist == null) return;

        checklist.NewItemText = string.Empty;
        checklist.IsAddingItem = false;
    }

    private void StartEditingChecklistItem(ChecklistItem? item)
    {
        if (item != null)
        {
            item.IsEditing = true;
        }
    }

    private async Task SaveChecklistItemAsync(object parameter)
    {
        var item = parameter as ChecklistItem;
        if (item == null) return;

        try
        {
            // Text is edited in place; the item's current IsCompleted is sent along with it so the
            // save carries the full item state.
            if (string.IsNullOrWhiteSpace(item.Text))
            {
                ShowErrorSnackbar("Текст пункта не может быть пустым");
                return;
            }

            await _checklistService.UpdateChecklistItemAsync(item.ChecklistId, item.Id, item.Text, item.IsCompleted);
            item.IsEditing = false;
        }
        catch (Exception ex)
        {
            ShowErrorSnackbar($"Ошибка сохранения пункта: {ex.Message}");
        }
    }

    private void CancelItemEditing(ChecklistItem? item)
    {
        if (item != null)
        {
            item.RestoreOriginalText();
            item.IsEditing = false;
        }
    }

    private async Task DeleteChecklistItemAsync(object parameter)
    {
        var item = parameter as ChecklistItem;
        if (item == null) return;

        try
        {
            // The owning group is looked up by ChecklistId among the loaded checklists; if none
            // matches, the method returns without calling the service.
            var checklist = Checklists.FirstOrDefault(c => c.Id == item.ChecklistId);
            if (checklist == null) return;

            await _checklistService.DeleteChecklistItemAsync(item.ChecklistId, item.Id);
            // Removed locally only after the service delete succeeds.
            checklist.Items.Remove(item);
            NotifyTaskChecklistProgressChanged();
        }
        catch (Exception ex)
        {
            ShowErrorSnackbar($"Ошибка удаления пункта: {ex.Message}");
        }
    }

    /// <summary>
    /// Called from every item's PropertyChanged handler whenever IsCompleted changes, including the
    /// flip made by its own revert path.
    /// </summary>
    private async Task SaveItemCompletionAsync(ChecklistItem item)
    {
        if (_isRevertingItemCompletion) return;

        try
        {
            await _checklistService.UpdateChecklistItemAsync(item.ChecklistId, item.Id, item.Text, item.IsCompleted);
            NotifyTaskChecklistProgressChanged();
        }
        catch (Exception ex)
        {
            // The guard has to be raised before the flip below, because setting IsCompleted raises
            // PropertyChanged and re-enters this method synchronously.
            _isRevertingItemCompletion = true;
            try
            {
                // Example: the user ticks an item (false to true), the save fails, and the item is
                // set back to false; the finally clears the guard even if a handler throws.
                item.IsCompleted = !item.IsCompleted;
            }
            finally
            {
                _isRevertingItemCompletion = false;
            }
            ShowErrorSnackbar($"Ошибка обновления статуса: {ex.Message}");
        }
    }

    private void NotifyTaskChecklistProgressChanged()
    {
        // Notifies only when a notifier was supplied and a task has been loaded.
        if (_taskUpdateNotifier is null || _taskId == Guid.Empty)
        {
            return;
        }

        // Called with the current task id after an item is added, deleted or its completion is
        // saved.
        _taskUpdateNotifier.NotifyTaskUnreadCountersChanged(_taskId);
    }    private void ShowErrorSnackbar(string message)
    {
        // Every error path goes through here as an Error-type notification rather than an
        // exception.
        _snackbarMessageQueue.Enqueue(new NotificationMessage(message, NotificationType.Error));
    }
}
