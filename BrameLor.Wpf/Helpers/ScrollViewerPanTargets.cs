/*
 * Answers questions about where an input event started by walking from the event's source up
 * through its parents. The walk tells whether the source belongs to a scrollbar or to an element
 * that handles clicks itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using BrameLor.Wpf.Common;
using BrameLor.Wpf.ViewModels.Tasks;

namespace BrameLor.Wpf.Helpers;

internal static class ScrollViewerPanTargets
{
    /// <summary>Кнопки, ссылки, карточки и полосы прокрутки — свой обработчик или штатный скролл.</summary>
    public static bool ShouldDeferToChildInteraction(DependencyObject? source)
    {
        // Checks run at every level from the source up to the root, and the first match returns
        // true. A null source returns false.
        while (source is not null)
        {
            // DataContext is inherited in WPF, so every element inside a task board card's visual
            // tree matches the card check, not only the card's root.
            if (IsScrollBarChrome(source)
                || (source is FrameworkElement { DataContext: TaskBoardCardModel })
                || source is Button
                || source is Hyperlink)
            {
                return true;
            }

            source = DependencyObjectTreeHelper.GetParent(source);
        }

        return false;
    }

    /// <summary>Полосы прокрутки, ползунок и кнопки стрелок — без захвата и без «назад».</summary>
    public static bool IsScrollBarChrome(DependencyObject? source)
    {
        while (source is not null)
        {
            // A RepeatButton or Thumb matches anywhere in the chain, including ones outside a
            // ScrollBar.
            if (source is ScrollBar or Thumb or RepeatButton)
            {
                return true;
            }

            source = DependencyObjectTreeHelper.GetParent(source);
        }

        return false;
    }
}
