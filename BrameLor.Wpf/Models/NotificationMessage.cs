namespace BrameLor.Wpf.Models;

/// <summary>
/// A toast for the snackbar: its text and kind. Two equal messages count as duplicates in the queue.
/// </summary>
public sealed record NotificationMessage(string Message, NotificationType Type)
{
    public override string ToString() => Message;
}
