/*
 * Answers whether screenshots are enabled for a user, given their ID and roles.
 */
namespace BrameLor.Application.TimeTracking.Common;

public interface IScreenshotSettingsService
{
    Task<bool> AreScreenshotsEnabledAsync(long userId, IReadOnlyList<string> roles, CancellationToken cancellationToken = default);
}
