/*
 * Backs a dialog for choosing users to add to a project and a role to give them. InitializeAsync
 * loads active users and the project's roles together, drops users already in the project, and
 * preselects a role. FilterUsers rebuilds the visible list from the full list whenever the search
 * text changes. Selection lives on the items of the full list, so it survives filtering, and
 * CanAdd counts selected items whether visible or not. Add and Cancel close the dialog host with
 * true or false, and GetSelectedUsers returns the chosen users.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using BrameLor.Wpf.Models;
using BrameLor.Wpf.Services;
using MaterialDesignThemes.Wpf;

namespace BrameLor.Wpf.ViewModels.Projects.ProjectDetail.Tabs;

public class AddMemberViewModel : ViewModelBase
{
    private readonly ILookupService _lookupService;
    private readonly IProjectMemberService _projectMemberService;

    private List<SelectableUserItem> _allItems = [];
    private Guid _projectId;
    private string _searchText = "";
    private RoleModel? _selectedRole;
    /// <summary>
    /// Ids of users already in the project; these users are left out of the candidate list.
    /// </summary>
    private HashSet<long> _existingMemberIds = [];
    private bool _selectAll;

    public ObservableCollection<SelectableUserItem> SelectableUsers { get; } = [];
    public ObservableCollection<RoleModel> AvailableRoles { get; } = [];
    public RoleModel? SelectedRole
    {
        get => _selectedRole;
        set
        {
            if (SetProperty(ref _selectedRole, value))
            {
                OnPropertyChanged(nameof(CanAdd));
            }
        }
    }

    public bool SelectAll
    {
        get => _selectAll;
        set
        {
            if (SetProperty(ref _selectAll, value))
            {
                // Only the currently visible items change, so users selected while hidden by a
                // search stay selected after SelectAll is cleared.
                foreach (var item in SelectableUsers)
                {
                    item.IsSelected = value;
                }
            }
        }
    }

    /// <summary>
    /// Checks the full list, not SelectableUsers, so a user selected before a search narrowed the
    /// view still counts.
    /// </summary>
    public bool CanAdd =>
        SelectedRole is not null && _allItems.Any(u => u.IsSelected);

    public ICommand AddCommand { get; }
    public ICommand CancelCommand { get; }

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                FilterUsers();
            }
        }
    }

    public AddMemberViewModel(ILookupService lookupService, IProjectMemberService projectMemberService)
    {
        _lookupService = lookupService;
        _projectMemberService = projectMemberService;

        AddCommand = new RelayCommand(_ => Add(), _ => CanAdd);
        CancelCommand = new RelayCommand(_ => Cancel());
    }

    public async Task InitializeAsync(Guid projectId, IEnumerable<long> existingMemberIds)
    {
        _projectId = projectId;
        _existingMemberIds = new HashSet<long>(existingMemberIds);
        IsLoading = true;

        try
        {
            // Both requests start before either is awaited, so they run concurrently; a failure in
            // either surfaces from WhenAll, and the finally block still clears IsLoading.
            var usersTask = _lookupService.GetUsersAsync(activeOnly: true);
            var rolesTask = _projectMemberService.GetAvailableRolesAsync(_projectId);

            await Task.WhenAll(usersTask, rolesTask);

            var users = await usersTask;
            // Checks IsActive again on top of activeOnly, removes existing members and sorts by
            // full name.
            _allItems = users
                .Where(u => u.IsActive && !_existingMemberIds.Contains(u.Id))
                .OrderBy(u => u.FullName)
                .Select(u => new SelectableUserItem(u))
                .ToList();
            FilterUsers();

            var roles = await rolesTask;
            AvailableRoles.Clear();
            foreach (var role in roles)
            {
                AvailableRoles.Add(role);
            }

            // Prefers the role with this exact name, compared ignoring case; otherwise takes the
            // first role, or null if there are none, which keeps CanAdd false.
            SelectedRole = AvailableRoles
                .FirstOrDefault(r => string.Equals(r.Name, "Пользователь", StringComparison.OrdinalIgnoreCase))
                ?? AvailableRoles.FirstOrDefault();

            NotifyCanAddChanged();
        }
        finally
        {
            IsLoading = false;
        }
    }

    public IReadOnlyList<Application.Users.Common.UserDto> GetSelectedUsers() =>
        _allItems.Where(u => u.IsSelected).Select(u => u.User).ToList();

    private void FilterUsers()
    {
        // Detaching first keeps each visible item at one handler; without it, an item that stays
        // visible across rebuilds would gain a second subscription.
        UnsubscribeSelectableUsers();
        SelectableUsers.Clear();

        // Blank or whitespace-only text shows everything; otherwise an item matches if its full
        // name or email contains the text, ignoring case.
        var filtered = string.IsNullOrWhiteSpace(SearchText)
            ? _allItems
            : _allItems.Where(u =>
                u.User.FullName.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                u.User.Email.Contains(SearchText, StringComparison.OrdinalIgnoreCase));

        foreach (var user in filtered)
        {
            user.PropertyChanged += OnSelectableUserPropertyChanged;
            SelectableUsers.Add(user);
        }

        NotifyCanAddChanged();
    }

    private void OnSelectableUserPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SelectableUserItem.IsSelected))
        {
            NotifyCanAddChanged();
        }
    }

    private void UnsubscribeSelectableUsers()
    {
        foreach (var user in SelectableUsers)
        {
            user.PropertyChanged -= OnSelectableUserPropertyChanged;
        }
    }

    private void NotifyCanAddChanged()
    {
        OnPropertyChanged(nameof(CanAdd));
        // CanAdd has no automatic link to the command, so this makes WPF re-evaluate AddCommand's
        // CanExecute.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    private void Add()
    {
        // Leaves the dialog open if nothing is selected or no role is chosen.
        if (CanAdd)
        {
            DialogHost.Close("ProjectDetailDialogHost", true);
        }
    }

    private void Cancel()
    {
        DialogHost.Close("ProjectDetailDialogHost", false);
    }
}
