namespace BrameLor.Domain.Entities;

/// <summary>
/// A server-wide setting; keyed by Key.
/// </summary>
public class GlobalSetting
{
    public string Key { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public string? Description { get; set; }

    public DateTime UpdatedAt { get; set; }
}
