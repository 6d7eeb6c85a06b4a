/*
 * Hosts the «optimize inbox» dialog markup, with no logic beyond InitializeComponent.
 */
using System.Windows.Controls;

namespace BrameLor.Wpf.Views.Mail
{
    /// <summary>
    /// «Оптимизировать входящие».
    /// </summary>
    public partial class OptimizeInboxDialog : UserControl
    {
        public OptimizeInboxDialog() => InitializeComponent();
    }
}
