namespace BrameLor.Domain.Entities;

/// <summary>
/// Whether screenshots are taken for a user; keyed by UserId.
/// </summary>
public class UserScreenshotSetting
{
    public long UserId { get; set; }

    public bool ScreenshotsEnabled { get; set; }
}
