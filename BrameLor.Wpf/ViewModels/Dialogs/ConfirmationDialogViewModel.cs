/*
 * Generic yes/no dialog model that shows Title and Message, with two commands that close the
 * DialogHost registered under the given identifier, passing true or false as the result.
 */
using System.Windows.Input;

namespace BrameLor.Wpf.ViewModels.Dialogs;

public class ConfirmationDialogViewModel : ViewModelBase
{
    private readonly string _hostIdentifier;

    public ConfirmationDialogViewModel()
        : this("RootDialog")
    {
    }

    public ConfirmationDialogViewModel(string hostIdentifier)
    {
        // A null identifier falls back to RootDialog, the same host the parameterless constructor
        // targets.
        _hostIdentifier = hostIdentifier ?? "RootDialog";
        Message = string.Empty;
        Title = string.Empty;

        ConfirmCommand = new RelayCommand(_ =>
        {
            // Закрываем только наш диалог через его identifier
            if (MaterialDesignThemes.Wpf.DialogHost.IsDialogOpen(_hostIdentifier))
            {
                MaterialDesignThemes.Wpf.DialogHost.Close(_hostIdentifier, true);
            }
        });

        CancelCommand = new RelayCommand(_ =>
        {
            // Закрываем только наш диалог через его identifier
            if (MaterialDesignThemes.Wpf.DialogHost.IsDialogOpen(_hostIdentifier))
            {
                MaterialDesignThemes.Wpf.DialogHost.Close(_hostIdentifier, false);
            }
        });
    }

    /// <summary>
    /// These are plain auto-properties with no change notification, so set Title and Message before
    /// the dialog is shown.
    /// </summary>
    public string Message { get; set; }
    public string Title { get; set; }
    public ICommand ConfirmCommand { get; }
    public ICommand CancelCommand { get; }
}
