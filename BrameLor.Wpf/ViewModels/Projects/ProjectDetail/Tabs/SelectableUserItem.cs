using BrameLor.Application.Users.Common;

namespace BrameLor.Wpf.ViewModels.Projects.ProjectDetail.Tabs;

/// <summary>
/// A user offered in the add-member dialog, with a check box.
/// </summary>
public sealed class SelectableUserItem : ViewModelBase
{
    private bool _isSelected;

    public SelectableUserItem(UserDto user)
    {
        User = user;
    }

    public UserDto User { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
