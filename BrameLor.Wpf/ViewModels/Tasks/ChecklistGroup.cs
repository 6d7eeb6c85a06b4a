using System.Collections.ObjectModel;
using System.ComponentModel;

namespace BrameLor.Wpf.ViewModels.Tasks;

/// <summary>
/// A checklist of a task as the checklists tab shows it, with its edit state.
/// </summary>
public sealed class ChecklistGroup : ViewModelBase
{
    private string _originalTitle = string.Empty;
    private bool _isEditingTitle;
    private bool _isAddingItem;
    private string _newItemText = string.Empty;

    public ChecklistGroup()
    {
        Items.CollectionChanged += (_, _) => OnPropertyChanged(nameof(CompletedItemsCount));
    }

    public Guid Id { get; init; }
    public Guid TaskId { get; init; }

    public ObservableCollection<ChecklistItem> Items { get; } = new();

    public int CompletedItemsCount => Items.Count(i => i.IsCompleted);

    /// <summary>Entering edit mode remembers the title, so a cancel can put it back.</summary>
    public bool IsEditingTitle
    {
        get => _isEditingTitle;
        set
        {
            if (value && !_isEditingTitle)
                _originalTitle = Title;
            SetProperty(ref _isEditingTitle, value);
        }
    }

    public bool IsAddingItem
    {
        get => _isAddingItem;
        set => SetProperty(ref _isAddingItem, value);
    }

    public string NewItemText
    {
        get => _newItemText;
        set => SetProperty(ref _newItemText, value);
    }

    public void RestoreOriginalTitle() => Title = _originalTitle;

    /// <summary>Keeps the completed count current when an item is ticked.</summary>
    public void SubscribeToItemChanges(ChecklistItem item)
    {
        item.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ChecklistItem.IsCompleted))
                OnPropertyChanged(nameof(CompletedItemsCount));
        };
    }
}
