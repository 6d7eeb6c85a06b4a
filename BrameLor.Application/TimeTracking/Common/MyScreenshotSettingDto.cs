/*
 * Carries the single flag telling the calling user whether screenshots are enabled for them.
 */
namespace BrameLor.Application.TimeTracking.Common;

public class MyScreenshotSettingDto
{
    public bool ScreenshotsEnabled { get; init; }
}
