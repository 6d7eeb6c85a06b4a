/*
 * Code-behind for a user control that only initializes its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using BrameLor.Wpf.ViewModels;

namespace BrameLor.Wpf.Views;

public partial class HelpView : UserControl
{
    public HelpView()
    {
        InitializeComponent();
    }
}
