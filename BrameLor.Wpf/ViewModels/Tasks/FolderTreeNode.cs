/*
 * Folder node for the file picker's tree: Name, Path and Children are plain properties filled at
 * creation, while IsSelected and IsExpanded raise change notifications so the tree view and the
 * selection handler can react.
 */
using BrameLor.Wpf.Services;
using MaterialDesignThemes.Wpf;
using System.Collections.ObjectModel;

namespace BrameLor.Wpf.ViewModels.Tasks;

public class FolderTreeNode : ViewModelBase
{
    private bool _isSelected;
    private bool _isExpanded;

    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public ObservableCollection<FolderTreeNode> Children { get; set; } = new ObservableCollection<FolderTreeNode>();

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }
}
