using System.Windows.Controls;

namespace BrameLor.Wpf.Views.Projects.Files;

/// <summary>
/// Interaction logic for MergeSignaturesView.xaml
/// </summary>
public partial class MergeSignaturesView : UserControl
{
    public MergeSignaturesView()
    {
        // Code-behind only loads the XAML; no logic lives here.
        InitializeComponent();
    }
}
