// Replacement for MaterialDesignThemes' snackbar (package not served): a message queue that any
// thread may fill, and the Snackbar control bound to it that shows its messages one after another.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf;

public interface ISnackbarMessageQueue
{
    void Enqueue(object content);

    void Enqueue(object content, object? actionContent, Action<object?>? actionHandler, object? actionArgument,
        bool promote, bool neverConsiderToBeDuplicate, TimeSpan? durationOverride = null);
}

public class SnackbarMessageQueue : ISnackbarMessageQueue
{
    internal sealed record Message(object Content, object? ActionContent, Action<object?>? ActionHandler,
        object? ActionArgument, TimeSpan Duration);

    private static readonly TimeSpan MessageDuration = TimeSpan.FromSeconds(3);

    private readonly LinkedList<Message> _pending = new();
    private Snackbar? _snackbar;
    private Message? _showing;

    public void Enqueue(object content) => Enqueue(content, null, null, null, false, false);

    /// <summary>Queues a message; a promoted one is shown next, a duplicate of a queued or shown one is dropped.</summary>
    public void Enqueue(object content, object? actionContent, Action<object?>? actionHandler, object? actionArgument,
        bool promote, bool neverConsiderToBeDuplicate, TimeSpan? durationOverride = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        var message = new Message(content, actionContent, actionHandler, actionArgument,
            durationOverride ?? MessageDuration);
        lock (_pending)
        {
            if (!neverConsiderToBeDuplicate &&
                (Equals(_showing?.Content, content) || _pending.Any(m => Equals(m.Content, content))))
                return;
            if (promote)
                _pending.AddFirst(message);
            else
                _pending.AddLast(message);
        }

        ShowNext();
    }

    internal void Attach(Snackbar snackbar)
    {
        lock (_pending)
            _snackbar = snackbar;
        ShowNext();
    }

    internal void Detach(Snackbar snackbar)
    {
        lock (_pending)
        {
            if (_snackbar == snackbar)
                _snackbar = null;
        }
    }

    internal void Shown(Message message)
    {
        lock (_pending)
        {
            if (_showing == message)
                _showing = null;
        }

        ShowNext();
    }

    private void ShowNext()
    {
        Snackbar snackbar;
        Message message;
        lock (_pending)
        {
            if (_showing is not null || _snackbar is null || _pending.First is null)
                return;
            snackbar = _snackbar;
            message = _pending.First.Value;
            _pending.RemoveFirst();
            _showing = message;
        }

        snackbar.Dispatcher.BeginInvoke(() => snackbar.Show(this, message));
    }
}

public class Snackbar : Control
{
    public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register(
        nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
        new PropertyMetadata(null, (d, e) =>
        {
            var snackbar = (Snackbar)d;
            (e.OldValue as SnackbarMessageQueue)?.Detach(snackbar);
            (e.NewValue as SnackbarMessageQueue)?.Attach(snackbar);
        }));

    public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(
        nameof(Message), typeof(object), typeof(Snackbar));

    public static readonly DependencyProperty ActionContentProperty = DependencyProperty.Register(
        nameof(ActionContent), typeof(object), typeof(Snackbar));

    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
        nameof(IsActive), typeof(bool), typeof(Snackbar));

    private readonly DispatcherTimer _timer = new();
    private SnackbarMessageQueue? _queue;
    private SnackbarMessageQueue.Message? _message;

    static Snackbar()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Snackbar), new FrameworkPropertyMetadata(typeof(Snackbar)));
    }

    public Snackbar()
    {
        _timer.Tick += (_, _) => Hide();
    }

    public SnackbarMessageQueue? MessageQueue
    {
        get => (SnackbarMessageQueue?)GetValue(MessageQueueProperty);
        set => SetValue(MessageQueueProperty, value);
    }

    public object? Message
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public object? ActionContent
    {
        get => GetValue(ActionContentProperty);
        set => SetValue(ActionContentProperty, value);
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_ActionButton") is ButtonBase button)
            button.Click += (_, _) =>
            {
                var message = _message;
                Hide();
                message?.ActionHandler?.Invoke(message.ActionArgument);
            };
    }

    internal void Show(SnackbarMessageQueue queue, SnackbarMessageQueue.Message message)
    {
        _queue = queue;
        _message = message;
        Message = message.Content;
        ActionContent = message.ActionContent;
        IsActive = true;
        _timer.Interval = message.Duration;
        _timer.Start();
    }

    private void Hide()
    {
        _timer.Stop();
        var message = _message;
        if (message is null)
            return;
        _message = null;
        IsActive = false;
        Message = ActionContent = null;
        _queue?.Shown(message);
    }
}
