using System.Windows.Controls;

namespace BrameLor.Wpf.Views.Projects;

/// <summary>Детальная карточка объекта: оболочка со вкладками.</summary>
public partial class ProjectDetailView : UserControl
{
    /// <summary>
    /// Tabs and their content come from XAML and bindings alone.
    /// </summary>
    public ProjectDetailView()
    {
        InitializeComponent();
    }

}
