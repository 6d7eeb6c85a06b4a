namespace BrameLor.Application.Licensing;

/// <summary>Проверка лимита активных пользователей (IsActive и не ExternalGuest).</summary>
public interface ILicenseSeatGuard
{
    /// <summary>
    /// Counts only users that are active and not ExternalGuest. EnsureCanAddActiveUserAsync
    /// compares this count to the limit.
    /// </summary>
    Task<int> GetActiveUserCountAsync(CancellationToken cancellationToken);

    /// <summary>Бросает <see cref="Clients.Common.LicenseSeatsExceededException"/>, если активных учётных записей уже ≥ лимита.</summary>
    Task EnsureCanAddActiveUserAsync(CancellationToken cancellationToken);
}
