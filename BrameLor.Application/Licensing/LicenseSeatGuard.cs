/*
 * Checks the licensed seat cap before another user becomes active. A bypassed licence skips every
 * check. A blocked business API, an invalid snapshot or a non-positive MaxUsers throws
 * BusinessApiBlocked. Otherwise the database count of active users must stay below MaxUsers, or
 * SeatsExhausted is thrown.
 */
namespace BrameLor.Application.Licensing;

using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

public sealed class LicenseSeatGuard : ILicenseSeatGuard
{
    private readonly ILicenseService _license;
    private readonly IApplicationDbContext _db;

    public LicenseSeatGuard(ILicenseService license, IApplicationDbContext db)
    {
        _license = license;
        _db = db;
    }

    public async Task<int> GetActiveUserCountAsync(CancellationToken cancellationToken)
    {
        return await _db.Users.CountAsync(u => u.IsActive, cancellationToken);
    }

    public async Task EnsureCanAddActiveUserAsync(CancellationToken cancellationToken)
    {
        if (_license.IsBypassed)
            return;

        if (!_license.IsBusinessApiAllowed || !_license.Current.IsValid)
            throw LicenseException.BusinessApiBlocked();

        int max = _license.Current.MaxUsers;
        if (max <= 0)
            throw LicenseException.BusinessApiBlocked();

        int activeCount = await GetActiveUserCountAsync(cancellationToken);
        // The comparison is strict: with max 10, 9 active users passes, while 10 active users
        // throws, because 10 < 10 is false.
        if (!LicenseRules.CanAddActiveUser(activeCount, max))
            throw LicenseException.SeatsExhausted(activeCount, max);
    }
}
