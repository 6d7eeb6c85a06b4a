using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BrameLor.Wpf.ViewModels.Projects.ProjectDetail.Tabs;
using BrameLor.Wpf.ViewModels.Projects.Files;

namespace BrameLor.Wpf.Views.Projects.ProjectDetail.Tabs;

/// <summary>
/// Interaction logic for ProjectFilesView.xaml
/// </summary>
public partial class ProjectFilesView : UserControl
{
    /// <summary>
    /// Set on mouse press and read by the following SelectionChanged, so the press must arrive
    /// first.
    /// </summary>
    private bool _clickWasOnButton;

    public ProjectFilesView()
    {
        InitializeComponent();
    }

    private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Обновляем SelectedFolder в ViewModel при выборе папки в дереве
        if (DataContext is ProjectFilesViewModel viewModel && e.NewValue is FileItemViewModel folder)
        {
            // Only FileItemViewModel nodes update the folder; other tree items leave the selection
            // unchanged.
            viewModel.SelectedFolder = folder;
        }
    }

    private void DataGrid_DragEnter(object sender, DragEventArgs e)
    {
        // Проверяем, что перетаскиваются файлы
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            // Copy is the only effect offered, and only for file-system drops; anything else shows
            // a no-drop cursor.
            e.Effects = DragDropEffects.Copy;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    private void DataGrid_DragOver(object sender, DragEventArgs e)
    {
        // Проверяем, что перетаскиваются файлы
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            // DragOver has to repeat the DragEnter check, since WPF resets Effects on every
            // DragOver.
            e.Effects = DragDropEffects.Copy;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    private void DataGrid_DragLeave(object sender, DragEventArgs e)
    {
        // Handled so the grid's own drag handling does not run.
        e.Handled = true;
    }

    private void DataGrid_Drop(object sender, DragEventArgs e)
    {
        // Проверяем, что перетаскиваются файлы
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            if (DataContext is ProjectFilesViewModel viewModel)
            {
                // FileDrop data is an array of full paths; a missing or empty array sends nothing
                // to the command.
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    viewModel.DropFilesCommand?.Execute(files);
                }
            }
        }
        // Handled even when no files were dropped, so the drop never reaches parent elements.
        e.Handled = true;
    }

    private void DataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Проверяем, был ли клик по кнопке или элементу внутри кнопки
        var source = e.OriginalSource as DependencyObject;
        _clickWasOnButton = IsInteractiveElement(source);
    }

    private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Проверяем, был ли клик по интерактивному элементу
        if (_clickWasOnButton && sender is DataGrid dataGrid)
        {
            // Полностью очищаем выбранную ячейку и строку при клике по кнопке
            e.Handled = true;
            // Clearing both the row and the cell selection keeps a button press inside a row from
            // selecting that row.
            dataGrid.SelectedItem = null;
            dataGrid.UnselectAllCells();
            // Reset so that only the one selection change caused by this press is suppressed.
            _clickWasOnButton = false;
            return;
        }

        // Прокручиваем так, чтобы выбранная строка была видна, только если selection не меняли снова
        // до отработки (быстрый ход мыши / второй клик).
        if (sender is DataGrid dg && dg.SelectedItem is { } rowItem)
        {
            // Deferred to Loaded priority so row containers exist before scrolling.
            dg.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new System.Action(() =>
            {
                // If the selection changed again before this ran, the stale row is left alone.
                if (ReferenceEquals(dg.SelectedItem, rowItem))
                {
                    dg.ScrollIntoView(rowItem);
                }
            }));
        }
    }

    /// <summary>Подъём от элемента к <see cref="DataGridRow"/>: true, если по пути встретилась кнопка.</summary>
    private static bool IsInteractiveElement(DependencyObject? element)
    {
        // The climb stops at the row, so buttons outside the row, such as in headers, are never
        // counted.
        while (element != null && element is not DataGridRow)
        {
            if (element is System.Windows.Controls.Primitives.ButtonBase)
            {
                return true;
            }

            element = VisualTreeHelper.GetParent(element);
        }

        return false;
    }
}
