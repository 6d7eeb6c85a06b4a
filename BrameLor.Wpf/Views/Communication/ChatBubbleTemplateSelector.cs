/*
 * Picks a chat bubble template for each message by walking up the visual tree from the item
 * container to the nearest element whose DataContext is a ChatViewModel, then choosing the
 * outgoing template when the message's UserId equals that view model's CurrentUserId.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrameLor.Wpf.Services.Communication;
using BrameLor.Wpf.ViewModels.Communication;

namespace BrameLor.Wpf.Views.Communication
{
    /// <summary>
    /// Выбор пузыря чата: сообщения текущего пользователя — <see cref="OutgoingTemplate"/>,
    /// остальные — <see cref="IncomingTemplate"/>.
    /// </summary>
    public sealed class ChatBubbleTemplateSelector : DataTemplateSelector
    {
        public DataTemplate? IncomingTemplate { get; set; }

        public DataTemplate? OutgoingTemplate { get; set; }

        public override DataTemplate? SelectTemplate(object? item, DependencyObject container)
        {
            if (item is not MessageDto msg)
                return IncomingTemplate;

            var chat = FindAncestorDataContext<ChatViewModel>(container);
            // When CurrentUserId is negative, every message gets the incoming template. If
            // OutgoingTemplate is unset, own messages fall back to the incoming one.
            if (chat != null && chat.CurrentUserId >= 0 && msg.UserId == chat.CurrentUserId)
                return OutgoingTemplate ?? IncomingTemplate;

            return IncomingTemplate;
        }

        private static TVm? FindAncestorDataContext<TVm>(DependencyObject? child)
            where TVm : class
        {
            while (child != null)
            {
                // Each element is checked before moving to its parent, so the nearest matching
                // DataContext wins; the method returns null at the root.
                if (child is FrameworkElement fe && fe.DataContext is TVm vm)
                    return vm;

                child = VisualTreeHelper.GetParent(child);
            }

            return null;
        }
    }
}
