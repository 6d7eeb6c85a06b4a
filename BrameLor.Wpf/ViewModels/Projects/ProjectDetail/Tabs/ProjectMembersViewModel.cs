/*
 * Shows and edits the member list of one project: it loads the members and assignable roles, works
 * out what the current user may do, and runs add, remove and role-change actions through the
 * member service. InitializeAsync must run first, because it stores the project id that every
 * later service call uses. LoadMembersAsync sets the shared permission state (_isProjectAdmin and
 * CanManageMembers) before it sets the per-member flags, which read that state. Each action tells
 * the user its outcome through the snackbar queue, and the add and failed role-change paths reload
 * the whole list.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using BrameLor.Wpf.Services;
using MaterialDesignThemes.Wpf;
using BrameLor.Wpf.Models;
using BrameLor.Application.Common.Interfaces;

namespace BrameLor.Wpf.ViewModels.Projects.ProjectDetail.Tabs;

public class ProjectMembersViewModel : ViewModelBase
{
    private readonly IProjectMemberService _projectMemberService;
    private readonly IDialogService _dialogService;
    private readonly ISnackbarMessageQueue _snackbarMessageQueue;
    private readonly Func<AddMemberViewModel> _addMemberViewModelFactory;
    private readonly ICurrentUserService _currentUserService;
    private readonly IProjectService _projectService;
    /// <summary>
    /// Stays Guid.Empty until InitializeAsync runs, so any command run before then queries with an
    /// empty id.
    /// </summary>
    private Guid _projectId;
    /// <summary>
    /// True when the current user holds one of the admin names as a system role or as their role
    /// within this project; only such users may remove or re-role members who hold an admin project
    /// role.
    /// </summary>
    private bool _isProjectAdmin;

    private ObservableCollection<ProjectMemberModel> _members = new();
    public ObservableCollection<ProjectMemberModel> Members
    {
        get => _members;
        set => SetProperty(ref _members, value);
    }

    private ObservableCollection<RoleModel> _availableRoles = new();
    public ObservableCollection<RoleModel> AvailableRoles
    {
        get => _availableRoles;
        set => SetProperty(ref _availableRoles, value);
    }

    private ProjectMemberModel? _selectedMember;
    public ProjectMemberModel? SelectedMember
    {
        get => _selectedMember;
        set => SetProperty(ref _selectedMember, value);
    }
    
    /// <summary>
    /// Changes to Members raise no notice for this value, so code that replaces or shrinks Members
    /// calls OnPropertyChanged for it by hand.
    /// </summary>
    public int MemberCount => Members.Count; // Computed property

    /// <summary>
    /// Project role names counted as admin level; IsAdminProjectRole matches them ignoring case.
    /// </summary>
    private static readonly string[] AdminProjectRoles = { "Админ", "Директор" };

    private bool _canManageMembers;
    public bool CanManageMembers
    {
        get => _canManageMembers;
        private set => SetProperty(ref _canManageMembers, value);
    }

    public ICommand AddMemberCommand { get; }
    public ICommand RemoveMemberCommand { get; }
    public ICommand UpdateMemberRoleCommand { get; }
    public ICommand RefreshCommand { get; }

    public ProjectMembersViewModel(
        IProjectMemberService projectMemberService,
        IDialogService dialogService,
        ISnackbarMessageQueue snackbarMessageQueue,
        Func<AddMemberViewModel> addMemberViewModelFactory,
        ICurrentUserService currentUserService,
        IProjectService projectService)
    {
        _projectMemberService = projectMemberService;
        _dialogService = dialogService;
        _snackbarMessageQueue = snackbarMessageQueue;
        _addMemberViewModelFactory = addMemberViewModelFactory;
        _currentUserService = currentUserService;
        _projectService = projectService;

        // AddMember checks the flag only; the member commands get the target member as their
        // parameter and use the same rules that set the per-member flags.
        AddMemberCommand = new AsyncRelayCommand(OpenAddMemberDialogAsync, () => CanManageMembers);
        RemoveMemberCommand = new AsyncRelayCommand<ProjectMemberModel>(RemoveMemberAsync, CanRemoveMember);
        UpdateMemberRoleCommand = new AsyncRelayCommand<ProjectMemberModel>(UpdateMemberRoleAsync, CanChangeMemberRole);
        RefreshCommand = new AsyncRelayCommand(LoadMembersAsync);
    }

    public async Task InitializeAsync(Guid projectId)
    {
        _projectId = projectId;
        await LoadMembersAsync();
    }

    /// <summary>
    /// Also used as RefreshCommand and as the rollback after a failed role change; IsLoading is
    /// reset in finally even when a fetch throws.
    /// </summary>
    private async Task LoadMembersAsync()
    {
        IsLoading = true;
        try
        {
            var membersTask = _projectMemberService.GetMembersAsync(_projectId);
            var rolesTask = _projectMemberService.GetAvailableRolesAsync(_projectId);

            // Both queries run at once; the later awaits then only read the finished results.
            await Task.WhenAll(membersTask, rolesTask);

            var members = await membersTask;
            var roles = await rolesTask;

            // Must come before the loop, since CanRemoveMember and CanChangeMemberRole read the
            // flags it sets.
            await UpdatePermissionFlagsAsync(members, roles);

            foreach (var m in members)
            {
                m.CanRemoveFromProject = CanRemoveMember(m);
                m.CanChangeProjectRole = CanChangeMemberRole(m);
            }
            // The collection is replaced rather than refilled, so the Members setter raises one
            // change notice.
            Members = new ObservableCollection<ProjectMemberModel>(members);
            OnPropertyChanged(nameof(MemberCount));
            AvailableRoles = new ObservableCollection<RoleModel>(roles);
            
            (AddMemberCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Management rights come from the server's role list: any assignable role grants them, and
    /// otherwise only the project's manager gets them, which costs one extra project fetch.
    /// </summary>
    private async Task UpdatePermissionFlagsAsync(
        IReadOnlyCollection<ProjectMemberModel> members,
        IReadOnlyCollection<RoleModel> assignableRoles)
    {
        var currentUserId = _currentUserService.UserId;
        var systemRoles = _currentUserService.UserRoles ?? Array.Empty<string>();

        // Checks the user's system roles first; the project-role lookup below runs only when this
        // check fails and a user id is known.
        _isProjectAdmin = systemRoles.Any(r => r == "Админ" || r == "Директор");
        
        if (!_isProjectAdmin && currentUserId.HasValue)
        {
            var currentUser = members.FirstOrDefault(m => m.UserId == currentUserId.Value);
            if (currentUser != null && IsAdminProjectRole(currentUser.RoleName))
            {
                _isProjectAdmin = true;
            }
        }

        CanManageMembers = assignableRoles.Count > 0;

        if (!CanManageMembers && currentUserId.HasValue)
        {
            var project = await _projectService.GetProjectByIdAsync(_projectId);
            if (project?.ManagerId == currentUserId.Value)
            {
                CanManageMembers = true;
            }
        }
    }

    /// <summary>
    /// Null, empty or whitespace names count as non-admin.
    /// </summary>
    private static bool IsAdminProjectRole(string roleName)
    {
        return !string.IsNullOrWhiteSpace(roleName) &&
               AdminProjectRoles.Contains(roleName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For example, with CanManageMembers true, a member whose role is an admin name can be removed
    /// only when _isProjectAdmin is also true.
    /// </summary>
    private bool CanRemoveMember(ProjectMemberModel? member)
    {
        if (member == null)
            return false;

        if (!CanManageMembers)
            return false;

        if (IsAdminProjectRole(member.RoleName) && !_isProjectAdmin)
            return false;

        return true;
    }

    /// <summary>
    /// Uses the same rules as removal, so both flags on a member always agree.
    /// </summary>
    private bool CanChangeMemberRole(ProjectMemberModel? member)
    {
        if (member == null)
            return false;

        if (!CanManageMembers)
            return false;

        if (IsAdminProjectRole(member.RoleName) && !_isProjectAdmin)
            return false;

        return true;
    }

    /// <summary>
    /// Re-checks the flag because the method can be reached while the command's CanExecute is
    /// stale.
    /// </summary>
    private async Task OpenAddMemberDialogAsync()
    {
        if (!CanManageMembers) return;

        var addMemberVm = _addMemberViewModelFactory();
        // Pass existing members' IDs to the dialog
        var memberUserIds = Members.Select(m => m.UserId);
        await addMemberVm.InitializeAsync(_projectId, memberUserIds);

        var dialogResult = await DialogHost.Show(addMemberVm, "ProjectDetailDialogHost");
        // Adds nothing unless the dialog closed with true and a role was chosen; a cancel or a
        // null result ends here quietly.
        if (dialogResult is bool executed && executed && addMemberVm.SelectedRole != null)
        {
            var selectedUsers = addMemberVm.GetSelectedUsers();
            // Users are added one call at a time, so one failure does not stop the rest. For
            // example, two successes out of three selected report 2 of 3 and trigger a reload.
            int ok = 0;
            foreach (var u in selectedUsers)
            {
                var success = await _projectMemberService.AddMemberAsync(
                    _projectId, u.Id, addMemberVm.SelectedRole.Name, addMemberVm.SelectedRole.Id);
                if (success) ok++;
            }
            // With no user selected, neither message is shown.
            if (ok > 0)
            {
                _snackbarMessageQueue.Enqueue(
                    new NotificationMessage($"Добавлено участников: {ok} из {selectedUsers.Count}.", NotificationType.Success));
                await LoadMembersAsync();
            }
            else if (selectedUsers.Count > 0)
            {
                _snackbarMessageQueue.Enqueue(
                    new NotificationMessage("Не удалось добавить участников. Попробуйте снова.", NotificationType.Error));
            }
        }
    }

    private async Task RemoveMemberAsync(ProjectMemberModel? member)
    {
        if (member == null)
            return;

        // Repeats the command's check, since the method also runs with parameters that bypass
        // CanExecute.
        if (!CanRemoveMember(member))
            return;

        var confirmed = await _dialogService.ShowConfirmationDialogAsync(
            $"Вы уверены, что хотите удалить участника '{member.FullName}' из проекта?",
            "Подтверждение удаления",
            "ProjectDetailDialogHost");
        if (!confirmed)
            return;

        var success = await _projectMemberService.RemoveMemberAsync(_projectId, member.UserId);
        if (success)
        {
            // Removes the item in place instead of reloading, so the current list stays as it is.
            Members.Remove(member);
            OnPropertyChanged(nameof(MemberCount));
            _snackbarMessageQueue.Enqueue(
                new NotificationMessage($"Участник '{member.FullName}' удален из проекта.", NotificationType.Success));
        }
        else
        {
            _snackbarMessageQueue.Enqueue(new NotificationMessage("Не удалось удалить участника. Попробуйте снова.", NotificationType.Error));
        }
    }

    /// <summary>
    /// Expects the view to have already written the new choice into member.RoleId. The admin check
    /// below still sees the old RoleName, because RoleName changes only after the server accepts
    /// the change.
    /// </summary>
    private async Task UpdateMemberRoleAsync(ProjectMemberModel? member)
    {
        if (member == null)
            return;

        if (!CanChangeMemberRole(member))
            return;

        // If no available role has that id, the method returns without a call or a message.
        var selectedRole = AvailableRoles.FirstOrDefault(r => r.Id == member.RoleId);
        if (selectedRole == null)
            return;

        var success = await _projectMemberService.UpdateMemberRoleAsync(
            _projectId, 
            member.UserId, 
            selectedRole.Name,
            selectedRole.Id);
        // On failure, the whole list is reloaded so that the member's RoleId goes back to the
        // value stored on the server.
        if (success)
        {
            // Both name fields are set so that views bound to either one show the new role.
            member.RoleName = selectedRole.Name;
            member.Role = selectedRole.Name;
            _snackbarMessageQueue.Enqueue(
                new NotificationMessage($"Роль участника '{member.FullName}' изменена на '{selectedRole.Name}'.", NotificationType.Success));
        }
        else
        {
            await LoadMembersAsync(); // Revert UI
            _snackbarMessageQueue.Enqueue(new NotificationMessage("Не удалось изменить роль. Попробуйте снова.", NotificationType.Error));
        }
    }
}
