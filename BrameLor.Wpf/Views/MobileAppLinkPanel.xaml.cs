/*
 * Code-behind for a panel control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace BrameLor.Wpf.Views;

public partial class MobileAppLinkPanel : UserControl
{
    public MobileAppLinkPanel()
    {
        InitializeComponent();
    }
}
