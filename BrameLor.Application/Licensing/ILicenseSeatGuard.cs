/*
 * Counts active users and refuses adding one beyond the licensed seat limit.
 */
namespace BrameLor.Application.Licensing;

public interface ILicenseSeatGuard
{
    Task EnsureCanAddActiveUserAsync(CancellationToken cancellationToken);

    Task<int> GetActiveUserCountAsync(CancellationToken cancellationToken);
}
