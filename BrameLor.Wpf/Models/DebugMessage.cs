namespace BrameLor.Wpf.Models;

/// <summary>
/// One line of the debug console.
/// </summary>
public sealed class DebugMessage
{
    public DebugMessageCategory Category { get; init; }
    public string Text { get; init; } = string.Empty;
    public DateTime Timestamp { get; init; } = DateTime.Now;
}
