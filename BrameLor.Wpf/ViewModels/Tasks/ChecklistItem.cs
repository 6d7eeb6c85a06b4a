namespace BrameLor.Wpf.ViewModels.Tasks;

/// <summary>
/// An item of a checklist as the checklists tab shows it, with its edit state.
/// </summary>
public sealed class ChecklistItem : ViewModelBase
{
    private string _text = string.Empty;
    private string _originalText = string.Empty;
    private bool _isCompleted;
    private bool _isEditing;

    public Guid Id { get; init; }
    public Guid ChecklistId { get; init; }
    public int Order { get; init; }

    public string Text
    {
        get => _text;
        set => SetProperty(ref _text, value);
    }

    public bool IsCompleted
    {
        get => _isCompleted;
        set => SetProperty(ref _isCompleted, value);
    }

    /// <summary>Entering edit mode remembers the text, so a cancel can put it back.</summary>
    public bool IsEditing
    {
        get => _isEditing;
        set
        {
            if (value && !_isEditing)
                _originalText = Text;
            SetProperty(ref _isEditing, value);
        }
    }

    public void RestoreOriginalText() => Text = _originalText;
}
