namespace BrameLor.Wpf.ViewModels.Tasks;

/// <summary>
/// A status or priority chip of the task detail; the selected one is the task's value.
/// </summary>
public sealed class SelectableLookupItem : ViewModelBase
{
    private bool _isSelected;

    public long Id { get; init; }
    public string Name { get; init; } = string.Empty;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
