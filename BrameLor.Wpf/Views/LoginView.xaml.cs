/*
 * Code-behind that makes the login command re-check its enabled state whenever the password box
 * changes, because PasswordBox.Password is not a dependency property.
 */
using System.Windows;
using System.Windows.Controls;
using BrameLor.Wpf.ViewModels;

namespace BrameLor.Wpf.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
        PasswordBox.PasswordChanged += PasswordBox_PasswordChanged;
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // The cast requires LoginCommand to be an AsyncRelayCommand<PasswordBox>; any other data
        // context is ignored.
        if (DataContext is LoginViewModel vm)
        {
            ((AsyncRelayCommand<PasswordBox>)vm.LoginCommand).RaiseCanExecuteChanged();
        }
    }
}
