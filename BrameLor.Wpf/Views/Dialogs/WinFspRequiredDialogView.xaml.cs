/*
 * Tells the user a driver is needed for the project drive and closes RootDialog with a string
 * result: "download" after starting the installer download through WinFspPromptCoordinator, or
 * "later".
 */
using System.Windows;
using System.Windows.Controls;
using BrameLor.Wpf.Helpers;
using MaterialDesignThemes.Wpf;

namespace BrameLor.Wpf.Views.Dialogs
{
    /// <summary>UserControl wrapper for the WinFSP-required modal dialog using DialogHost.</summary>
    public partial class WinFspRequiredDialogView : UserControl
    {
        public WinFspRequiredDialogView()
        {
            InitializeComponent();
            // Assigned after InitializeComponent, because BodyText exists only once the XAML has
            // loaded.
            BodyText.Text =
                "Для диска проекта нужен драйвер WinFSP. Установка требует прав администратора. " +
                "После установки перезапустите БайТерру (иногда нужна перезагрузка Windows). " +
                "Страница релизов: https://github.com/winfsp/winfsp/releases/tag/v2.1";
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            WinFspPromptCoordinator.OpenMsiDownload();
            DialogHost.Close("RootDialog", "download");
        }

        private void LaterButton_Click(object sender, RoutedEventArgs e)
            => DialogHost.Close("RootDialog", "later");
    }
}
