namespace BrameLor.Wpf.Services;

/// <summary>Single latch for «login dialog / main shell is acceptable».</summary>
public interface ISessionGate
{
    /// <summary>
    /// Open and CloseQuietly are unconditional; only TryClose checks the state first.
    /// </summary>
    bool IsOpen { get; }

    /// <summary>Fired when the gate transitions from closed to open.</summary>
    event Action SessionOpened;

    /// <summary>Fired when the gate transitions from open to closed (logout).</summary>
    event Action SessionClosed;

    /// <summary>Hard transition to open.</summary>
    void Open();

    /// <summary>No-op and returns false unless <see cref="IsOpen"/>.</summary>
    bool TryClose();

    /// <summary>Unconditional return to closed (e.g. session lost before login window finished).</summary>
    void CloseQuietly();
}
