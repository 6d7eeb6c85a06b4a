using System.Collections.ObjectModel;
using System.Windows.Input;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Services.VFS;
using MaterialDesignThemes.Wpf;

namespace BrameLor.Wpf.ViewModels.Projects.Files;

/// <summary>
/// Dialog of one file's or folder's rights: lists the grants, grants a right (View, Edit, Manage)
/// to a project member, revokes a grant. Closes with true when anything changed.
/// </summary>
public class FilePermissionsViewModel : ViewModelBase
{
    /// <summary>
    /// This must equal the identifier of the host the dialog was shown in, or Close does not reach
    /// it.
    /// </summary>
    private const string DialogHostId = "ProjectDetailDialogHost";

    private readonly IFileSystemHandler _fileSystemHandler;
    private readonly IProjectMemberService _projectMemberService;
    private Guid _fileId;
    private string _fileName = string.Empty;
    private ProjectMemberModel? _selectedMember;
    /// <summary>
    /// The preselected right; this must be one of PermissionTypes.
    /// </summary>
    private string _selectedPermissionType = "View";
    private string? _errorMessage;
    private bool _changed;

    public FilePermissionsViewModel(
        IFileSystemHandler fileSystemHandler,
        IProjectMemberService projectMemberService)
    {
        _fileSystemHandler = fileSystemHandler;
        _projectMemberService = projectMemberService;

        // Granting needs both a member and a right to be chosen.
        GrantCommand = new AsyncRelayCommand(GrantAsync, () => SelectedMember != null && !string.IsNullOrEmpty(SelectedPermissionType));
        RevokeCommand = new AsyncRelayCommand<FilePermissionClientDto>(RevokeAsync, p => p != null);
        // The dialog result is _changed, which tells the caller whether any grant or revoke
        // succeeded since InitializeAsync.
        CloseCommand = new RelayCommand(_ => DialogHost.Close(DialogHostId, _changed));
        Title = "Права доступа";
    }

    public string FileName
    {
        get => _fileName;
        private set => SetProperty(ref _fileName, value);
    }

    public ObservableCollection<FilePermissionClientDto> Permissions { get; } = new();

    public ObservableCollection<ProjectMemberModel> Members { get; } = new();

    /// <summary>The names the server accepts for a right.</summary>
    public IReadOnlyList<string> PermissionTypes { get; } = new[] { "View", "Edit", "Manage" };

    public ProjectMemberModel? SelectedMember
    {
        get => _selectedMember;
        set => SetProperty(ref _selectedMember, value);
    }

    public string SelectedPermissionType
    {
        get => _selectedPermissionType;
        set => SetProperty(ref _selectedPermissionType, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    public ICommand GrantCommand { get; }
    public ICommand RevokeCommand { get; }
    public ICommand CloseCommand { get; }

    public async Task InitializeAsync(Guid projectId, Guid fileId, string fileName)
    {
        _fileId = fileId;
        FileName = fileName;
        // Reset here so a result from an earlier file cannot carry over to this one.
        _changed = false;
        ErrorMessage = null;

        Members.Clear();
        foreach (var member in await _projectMemberService.GetMembersAsync(projectId))
            Members.Add(member);

        await LoadPermissionsAsync();
    }

    private async Task LoadPermissionsAsync()
    {
        // The list is cleared before the request, so a failed load leaves it empty and shows the
        // error instead.
        Permissions.Clear();
        var permissions = await _fileSystemHandler.GetFilePermissionsAsync(_fileId);
        if (permissions == null)
        {
            ErrorMessage = "Не удалось загрузить права доступа.";
            return;
        }

        foreach (var permission in permissions)
            Permissions.Add(permission);
    }

    private async Task GrantAsync()
    {
        if (SelectedMember == null)
            return;

        ErrorMessage = null;
        // Grants made here always go to a user; the role argument is always null.
        if (await _fileSystemHandler.GrantPermissionAsync(_fileId, SelectedMember.UserId, null, SelectedPermissionType))
        {
            _changed = true;
            // After a successful change the list is rebuilt from the server instead of being
            // edited locally.
            await LoadPermissionsAsync();
        }
        else
        {
            ErrorMessage = "Не удалось выдать право (нет прав на управление доступом?).";
        }
    }

    private async Task RevokeAsync(FilePermissionClientDto? permission)
    {
        if (permission == null)
            return;

        ErrorMessage = null;
        // A grant to a user is revoked by its user id alone. The role id is passed only for a
        // grant that has no user.
        if (await _fileSystemHandler.RevokePermissionAsync(_fileId, permission.UserId, permission.UserId == null ? permission.RoleId : null, permission.PermissionType))
        {
            _changed = true;
            await LoadPermissionsAsync();
        }
        else
        {
            ErrorMessage = "Не удалось отозвать право.";
        }
    }
}
