/*
 * Decides whether screenshots apply to a user. Holders of a role in ProtectedRoles get false.
 * Everyone else follows their stored per-user setting, which defaults to enabled.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Security;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.TimeTracking.Common;

public static class ScreenshotSettingsRules
{
    public static readonly string[] ProtectedRoles =
    {
        "Админ",
        "Директор"
    };

    /// <summary>
    /// Role names must match exactly and case-sensitively; a null role list counts as unprotected.
    /// </summary>
    public static bool IsProtectedRole(IEnumerable<string>? roles)
    {
        return roles?.Any(r => ProtectedRoles.Contains(r)) == true;
    }
}

public class ScreenshotSettingsService : IScreenshotSettingsService
{
    private readonly IApplicationDbContext _context;

    public ScreenshotSettingsService(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<bool> AreScreenshotsEnabledAsync(
        long userId,
        IReadOnlyList<string> roles,
        CancellationToken cancellationToken = default)
    {
        // Checked before the query, so protected roles never reach the database.
        if (ScreenshotSettingsRules.IsProtectedRole(roles))
        {
            return false;
        }

        var enabled = await _context.UserScreenshotSettings
            .AsNoTracking()
            .Where(s => s.UserId == userId)
            .Select(s => (bool?)s.ScreenshotsEnabled)
            .FirstOrDefaultAsync(cancellationToken);

        // The bool? projection turns a missing settings row into null rather than false, so a user
        // with no row gets true.
        return enabled ?? true;
    }
}
