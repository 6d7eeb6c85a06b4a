// Replacement for MaterialDesignThemes' DialogHost (package not served): a host named by its
// Identifier shows one dialog content at a time over its own content; the static Show waits
// until the dialog is closed and answers the close parameter.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf;

public delegate void DialogOpenedEventHandler(object sender, DialogOpenedEventArgs eventArgs);

public class DialogOpenedEventArgs : RoutedEventArgs
{
}

/// <summary>One open dialog of a host.</summary>
public class DialogSession
{
    private readonly DialogHost _host;

    internal DialogSession(DialogHost host)
    {
        _host = host;
    }

    internal bool IsEnded { get; set; }

    public void Close(object? parameter)
    {
        if (!IsEnded)
            _host.CloseDialog(parameter);
    }
}

/// <summary>Closes the dialog of the host it is routed to, with the command parameter as the result.</summary>
public class DialogHostCloseCommand : RoutedCommand
{
    internal DialogHostCloseCommand()
        : base("CloseDialog", typeof(DialogHost))
    {
    }

    /// <summary>Runs from the focused element; when that is in no open host, the last opened dialog is closed.</summary>
    public void Execute(object? parameter)
    {
        var target = Keyboard.FocusedElement;
        if (target is not null && CanExecute(parameter, target))
            Execute(parameter, target);
        else
            DialogHost.CloseLast(parameter);
    }
}

public class DialogHost : ContentControl
{
    private static readonly List<DialogHost> LoadedHosts = new();
    private static readonly List<DialogHost> OpenHosts = new();

    public static readonly DialogHostCloseCommand CloseDialogCommand = new();

    public static readonly DependencyProperty IdentifierProperty = DependencyProperty.Register(
        nameof(Identifier), typeof(object), typeof(DialogHost));

    public static readonly DependencyProperty DialogContentProperty = DependencyProperty.Register(
        nameof(DialogContent), typeof(object), typeof(DialogHost));

    private static readonly DependencyPropertyKey IsOpenPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(IsOpen), typeof(bool), typeof(DialogHost), new PropertyMetadata(false));

    public static readonly DependencyProperty IsOpenProperty = IsOpenPropertyKey.DependencyProperty;

    private DialogSession? _session;
    private TaskCompletionSource<object?>? _result;

    static DialogHost()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(DialogHost), new FrameworkPropertyMetadata(typeof(DialogHost)));
    }

    public DialogHost()
    {
        Loaded += (_, _) => { lock (LoadedHosts) LoadedHosts.Add(this); };
        Unloaded += (_, _) => { lock (LoadedHosts) LoadedHosts.Remove(this); };
        CommandBindings.Add(new CommandBinding(CloseDialogCommand,
            (_, e) => { CloseDialog(e.Parameter); e.Handled = true; },
            (_, e) => { e.CanExecute = IsOpen; e.Handled = true; }));
    }

    public object? Identifier
    {
        get => GetValue(IdentifierProperty);
        set => SetValue(IdentifierProperty, value);
    }

    public object? DialogContent
    {
        get => GetValue(DialogContentProperty);
        set => SetValue(DialogContentProperty, value);
    }

    public bool IsOpen => (bool)GetValue(IsOpenProperty);

    public static Task<object?> Show(object content, object dialogIdentifier) =>
        Show(content, dialogIdentifier, null);

    /// <summary>Shows the content in the loaded host with this identifier; throws when there is none or it is open.</summary>
    public static Task<object?> Show(object content, object dialogIdentifier, DialogOpenedEventHandler? openedEventHandler)
    {
        var host = Find(dialogIdentifier);
        if (host.IsOpen)
            throw new InvalidOperationException($"DialogHost '{dialogIdentifier}' is already open.");
        return host.ShowDialog(content, openedEventHandler);
    }

    public static void Close(object dialogIdentifier, object? parameter) => Find(dialogIdentifier).CloseDialog(parameter);

    public static bool IsDialogOpen(object dialogIdentifier) => Find(dialogIdentifier).IsOpen;

    /// <summary>The open session of the host, or null when it shows no dialog; throws when there is no such host.</summary>
    public static DialogSession? GetDialogSession(object dialogIdentifier) => Find(dialogIdentifier)._session;

    internal static void CloseLast(object? parameter)
    {
        DialogHost? host;
        lock (OpenHosts)
            host = OpenHosts.LastOrDefault();
        host?.CloseDialog(parameter);
    }

    private static DialogHost Find(object dialogIdentifier)
    {
        lock (LoadedHosts)
        {
            return LoadedHosts.LastOrDefault(h => Equals(h.Identifier, dialogIdentifier))
                ?? throw new InvalidOperationException($"No loaded DialogHost has the Identifier '{dialogIdentifier}'.");
        }
    }

    private Task<object?> ShowDialog(object content, DialogOpenedEventHandler? openedEventHandler)
    {
        _result = new TaskCompletionSource<object?>();
        _session = new DialogSession(this);
        DialogContent = content;
        SetValue(IsOpenPropertyKey, true);
        lock (OpenHosts)
            OpenHosts.Add(this);
        openedEventHandler?.Invoke(this, new DialogOpenedEventArgs());
        return _result.Task;
    }

    internal void CloseDialog(object? parameter)
    {
        if (_session is null || _result is null)
            return;
        _session.IsEnded = true;
        var result = _result;
        _session = null;
        _result = null;
        lock (OpenHosts)
            OpenHosts.Remove(this);
        SetValue(IsOpenPropertyKey, false);
        DialogContent = null;
        result.SetResult(parameter);
    }
}
