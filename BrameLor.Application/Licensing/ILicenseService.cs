namespace BrameLor.Application.Licensing;

/// <summary>
/// Проверка и учет лицензии (JWT).
/// </summary>
public interface ILicenseService
{
    /// <summary>
    /// False means business endpoints should refuse requests under the current licence.
    /// </summary>
    bool IsBusinessApiAllowed { get; }

    bool IsBypassed { get; }

    LicenseSnapshot Current { get; }

    Task<LicenseInstallResult> InstallAsync(string licenseJwt, CancellationToken cancellationToken);
}
