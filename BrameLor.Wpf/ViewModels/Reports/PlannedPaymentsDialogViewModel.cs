/*
 * Backs a dialog that creates, edits or deletes one planned payment for a finance project. A
 * caller first runs BeginCreateAsync or BeginEditAsync. These reset the form state, fill
 * AvailableProjects from the finance service and, in edit mode, load the payment's date, amount
 * and note into the bound fields. SavePaymentCommand validates those fields, builds a
 * ProjectPlannedPaymentModel and calls update or create depending on whether an edited payment id
 * is held, while DeletePaymentCommand asks for confirmation first. The _projectId field is set
 * both directly and through SelectedProject, and it decides which project every service call
 * targets; a successful save or delete closes the surrounding DialogHost.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Services.Finance;
using BrameLor.Wpf.Services.Finance.Models;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.ViewModels.Reports;

public sealed class PlannedPaymentsDialogViewModel : ViewModelBase
{
    private readonly IFinanceService _financeService;
    private readonly IDialogService _dialogService;
    private readonly ILogger<PlannedPaymentsDialogViewModel> _logger;

    /// <summary>
    /// Project that every load, save and delete call targets; Guid.Empty means none is chosen, and
    /// SavePaymentAsync rejects that.
    /// </summary>
    private Guid _projectId;
    /// <summary>
    /// Set only by BeginEditAsync; having a value switches save to update, enables delete and
    /// drives CanDelete.
    /// </summary>
    private Guid? _editingPaymentId;
    private bool _isLoading;
    private bool _isSaving;
    private bool _isEditMode;
    private string? _errorMessage;
    private DateTime? _plannedDate;
    private string _dialogTitle = string.Empty;
    private string _amountText = string.Empty;
    private string _note = string.Empty;
    private FinanceProjectOption? _selectedProject;

    public ObservableCollection<FinanceProjectOption> AvailableProjects { get; } = new();

    public PlannedPaymentsDialogViewModel(
        IFinanceService financeService,
        IDialogService dialogService,
        ILogger<PlannedPaymentsDialogViewModel> logger)
    {
        _financeService = financeService;
        _dialogService = dialogService;
        _logger = logger;
        // Both commands are disabled while a load or save runs; their enabled state is refreshed
        // only when RaiseCommandCanExecuteChanged is called after a flag change.
        SavePaymentCommand = new AsyncRelayCommand(SavePaymentAsync, () => !IsSaving && !IsLoading);
        DeletePaymentCommand = new AsyncRelayCommand(DeletePaymentAsync, () => _editingPaymentId.HasValue && !IsSaving && !IsLoading);
    }

    public ICommand SavePaymentCommand { get; }
    public ICommand DeletePaymentCommand { get; }

    public string DialogTitle
    {
        get => _dialogTitle;
        set => SetProperty(ref _dialogTitle, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public bool IsSaving
    {
        get => _isSaving;
        set => SetProperty(ref _isSaving, value);
    }

    public bool IsEditMode
    {
        get => _isEditMode;
        set => SetProperty(ref _isEditMode, value);
    }

    public FinanceProjectOption? SelectedProject
    {
        get => _selectedProject;
        set
        {
            // SetProperty returns false when the value is unchanged, so re-selecting the same
            // option does nothing.
            if (!SetProperty(ref _selectedProject, value))
                return;
            // Clearing the selection leaves _projectId untouched, which is why BeginCreateAsync
            // resets it explicitly before setting SelectedProject to null.
            if (value is not null)
                _projectId = value.ProjectId;
        }
    }

    public DateTime? PlannedDate
    {
        get => _plannedDate;
        set => SetProperty(ref _plannedDate, value);
    }

    public string AmountText
    {
        get => _amountText;
        set => SetProperty(ref _amountText, value);
    }

    public string Note
    {
        get => _note;
        set => SetProperty(ref _note, value);
    }

    /// <summary>
    /// Change notification is raised by hand in the Begin methods, because the value is computed
    /// from a field that has no notification of its own.
    /// </summary>
    public bool CanDelete => _editingPaymentId.HasValue;

    /// <summary>
    /// Resets every field to an empty new-payment form dated today, then loads projects;
    /// LoadProjectsAsync then picks the first available project, because IsEditMode is false and
    /// the selection was just cleared.
    /// </summary>
    public async Task BeginCreateAsync()
    {
        _editingPaymentId = null;
        _projectId = Guid.Empty;
        IsEditMode = false;
        DialogTitle = "Добавить плановый платёж";
        ErrorMessage = null;
        PlannedDate = DateTime.Today;
        AmountText = string.Empty;
        Note = string.Empty;
        SelectedProject = null;
        OnPropertyChanged(nameof(CanDelete));
        RaiseCommandCanExecuteChanged();
        await LoadProjectsAsync();
    }

    /// <summary>
    /// Order matters here: _projectId and IsEditMode are set before loading so LoadProjectsAsync
    /// does not auto-select the first project, and the selection is made before
    /// LoadPaymentForEditAsync, which queries payments by _projectId.
    /// </summary>
    public async Task BeginEditAsync(Guid projectId, string projectName, Guid paymentId)
    {
        _projectId = projectId;
        _editingPaymentId = paymentId;
        IsEditMode = true;
        DialogTitle = "Редактировать плановый платёж";
        ErrorMessage = null;
        OnPropertyChanged(nameof(CanDelete));
        RaiseCommandCanExecuteChanged();
        await LoadProjectsAsync();
        // The project list leaves out archived projects and projects without contracts, so when
        // the edited payment's project is filtered out, a new option built from the passed id and
        // name is selected so the form still shows it.
        SelectedProject = AvailableProjects.FirstOrDefault(p => p.ProjectId == projectId)
            ?? new FinanceProjectOption(projectId, projectName);
        await LoadPaymentForEditAsync(paymentId);
    }

    private async Task LoadProjectsAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Cleared before the await, so a failed load leaves an empty list rather than stale
            // entries.
            AvailableProjects.Clear();
            var summaries = await _financeService.GetProjectsSummaryAsync();
            // Only non-archived projects with at least one linked contract are offered, sorted by
            // name.
            foreach (var project in summaries
                         .Where(s => !s.IsArchived && s.LinkedContractsCount > 0)
                         .OrderBy(s => s.ProjectName))
            {
                AvailableProjects.Add(new FinanceProjectOption(project.ProjectId, project.ProjectName));
            }

            if (!IsEditMode && AvailableProjects.Count > 0 && SelectedProject is null)
                SelectedProject = AvailableProjects[0];
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка загрузки списка проектов для диалога плановых платежей");
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Also runs on failure, so the commands re-enable after an error that is shown through
            // ErrorMessage.
            IsLoading = false;
            RaiseCommandCanExecuteChanged();
        }
    }

    /// <summary>
    /// Fetches all planned payments of _projectId and picks the one with the given id; if it is
    /// absent, the form keeps its previous values and only an error is shown.
    /// </summary>
    private async Task LoadPaymentForEditAsync(Guid paymentId)
    {
        IsLoading = true;
        try
        {
            var payments = await _financeService.GetPlannedPaymentsAsync(_projectId);
            var payment = payments.FirstOrDefault(p => p.Id == paymentId);
            if (payment is null)
            {
                ErrorMessage = "Плановый платёж не найден.";
                return;
            }

            PlannedDate = payment.PlannedDate.Date;
            // Invariant culture writes a dot as the decimal separator, e.g. 1500.5, which
            // TryParseAmount reads back unchanged.
            AmountText = payment.Amount.ToString(CultureInfo.InvariantCulture);
            Note = payment.Note ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка загрузки планового платежа {PaymentId}", paymentId);
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The command properties are typed as ICommand, so they are cast back to reach
    /// RaiseCanExecuteChanged.
    /// </summary>
    private void RaiseCommandCanExecuteChanged()
    {
        ((AsyncRelayCommand)SavePaymentCommand).RaiseCanExecuteChanged();
        ((AsyncRelayCommand)DeletePaymentCommand).RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Validation stops at the first failure, in this order: project, date, amount, note length.
    /// Each failure sets ErrorMessage and leaves the dialog open without calling the service.
    /// </summary>
    private async Task SavePaymentAsync()
    {
        ErrorMessage = null;

        if (_projectId == Guid.Empty)
        {
            ErrorMessage = "Выберите проект с привязанным договором 1С.";
            return;
        }

        if (!PlannedDate.HasValue)
        {
            ErrorMessage = "Укажите плановую дату.";
            return;
        }

        if (!TryParseAmount(AmountText, out var amount))
        {
            ErrorMessage = "Сумма должна быть положительным числом.";
            return;
        }

        // Measured before trimming, so leading and trailing spaces count toward the 1000-character
        // limit.
        if (Note.Length > 1000)
        {
            ErrorMessage = "Комментарий не должен превышать 1000 символов.";
            return;
        }

        // Keeps only the calendar date and relabels it as UTC without shifting the clock value, so
        // midnight of the picked day is sent as midnight UTC.
        var plannedUtc = DateTime.SpecifyKind(PlannedDate.Value.Date, DateTimeKind.Utc);
        var payment = new ProjectPlannedPaymentModel
        {
            Id = _editingPaymentId ?? Guid.Empty,
            ProjectId = _projectId,
            PlannedDate = plannedUtc,
            Amount = amount,
            Currency = "RUB",
            Note = string.IsNullOrWhiteSpace(Note) ? null : Note.Trim()
        };

        IsSaving = true;
        RaiseCommandCanExecuteChanged();
        try
        {
            if (_editingPaymentId.HasValue)
                await _financeService.UpdatePlannedPaymentAsync(_projectId, payment);
            else
                await _financeService.CreatePlannedPaymentAsync(_projectId, payment);

            // Reached only after the service call succeeds; on an exception the dialog stays open
            // and shows the message.
            DialogHost.CloseDialogCommand.Execute(null, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка сохранения планового платежа для проекта {ProjectId}", _projectId);
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsSaving = false;
            RaiseCommandCanExecuteChanged();
        }
    }

    /// <summary>
    /// Deletes the payment being edited only after the user confirms in a dialog shown on the
    /// RootDialog host; declining returns with no state change.
    /// </summary>
    private async Task DeletePaymentAsync()
    {
        if (!_editingPaymentId.HasValue)
            return;

        var confirmed = await _dialogService.ShowConfirmationDialogAsync(
            "Удалить выбранный плановый платёж?",
            "Удаление",
            "RootDialog");
        if (!confirmed)
            return;

        IsSaving = true;
        RaiseCommandCanExecuteChanged();
        try
        {
            await _financeService.DeletePlannedPaymentAsync(_projectId, _editingPaymentId.Value);
            DialogHost.CloseDialogCommand.Execute(null, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка удаления планового платежа {PaymentId}", _editingPaymentId);
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsSaving = false;
            RaiseCommandCanExecuteChanged();
        }
    }

    /// <summary>
    /// Normalizes the text before parsing: it trims, removes ordinary spaces and turns a comma into
    /// a dot, so "1 234,50" becomes "1234.50" and parses as 1234.50. Zero and negative values parse
    /// but return false, and so does empty text.
    /// </summary>
    private static bool TryParseAmount(string text, out decimal amount)
    {
        amount = 0;
        if (!decimal.TryParse(text.Trim().Replace(" ", "").Replace(',', '.'), NumberStyles.Number,
                CultureInfo.InvariantCulture, out amount))
            return false;
        return amount > 0;
    }
}

/// <summary>
/// Item of the project picker; DisplayName just mirrors ProjectName for binding.
/// </summary>
public sealed record FinanceProjectOption(Guid ProjectId, string ProjectName)
{
    public string DisplayName => ProjectName;
}
