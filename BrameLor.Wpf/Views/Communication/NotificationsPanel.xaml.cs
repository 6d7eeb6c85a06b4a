/*
 * Code-behind for the notifications panel; only initializes its XAML content.
 */
using System.Windows.Controls;

namespace BrameLor.Wpf.Views.Communication;

public partial class NotificationsPanel : UserControl
{
    public NotificationsPanel()
    {
        InitializeComponent();
    }
}
