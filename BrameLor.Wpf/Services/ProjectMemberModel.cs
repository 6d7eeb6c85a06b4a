using BrameLor.Wpf.ViewModels;

namespace BrameLor.Wpf.Services;

/// <summary>
/// A project member as the members route returns it; the two Can* flags are set by the members tab.
/// </summary>
public sealed class ProjectMemberModel : ViewModelBase
{
    private string _role = string.Empty;
    private int _roleId;
    private string _roleName = string.Empty;
    private bool _canChangeProjectRole;
    private bool _canRemoveFromProject;

    public long UserId { get; init; }
    public string FullName { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;

    public string Role
    {
        get => _role;
        set => SetProperty(ref _role, value);
    }

    public int RoleId
    {
        get => _roleId;
        set => SetProperty(ref _roleId, value);
    }

    public string RoleName
    {
        get => _roleName;
        set => SetProperty(ref _roleName, value);
    }

    public bool CanChangeProjectRole
    {
        get => _canChangeProjectRole;
        set => SetProperty(ref _canChangeProjectRole, value);
    }

    public bool CanRemoveFromProject
    {
        get => _canRemoveFromProject;
        set => SetProperty(ref _canRemoveFromProject, value);
    }
}

/// <summary>
/// A project role that can be given to a member.
/// </summary>
public sealed record RoleModel(int Id, string Name);
