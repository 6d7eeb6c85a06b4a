/*
 * Tracks an open or closed session in one int flag that is changed atomically, so events fire only
 * on a real state change.
 */
using System.Threading;

namespace BrameLor.Wpf.Services;

public sealed class SessionGate : ISessionGate
{
    private int _isOpen;

    public bool IsOpen => Volatile.Read(ref _isOpen) == 1;

    public event Action? SessionClosed;
    public event Action? SessionOpened;

    public void Open()
    {
        if (Interlocked.Exchange(ref _isOpen, 1) == 0)
            SessionOpened?.Invoke();
    }

    public bool TryClose()
    {
        if (Interlocked.CompareExchange(ref _isOpen, 0, 1) == 1)
        {
            SessionClosed?.Invoke();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Closes without raising SessionClosed, so subscribers are not told.
    /// </summary>
    public void CloseQuietly() => Volatile.Write(ref _isOpen, 0);
}
