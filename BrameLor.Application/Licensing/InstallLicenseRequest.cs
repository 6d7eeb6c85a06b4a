namespace BrameLor.Application.Licensing;

public sealed class InstallLicenseRequest
{
    /// <summary>
    /// Raw signed licence token, passed unchanged to ILicenseService.TryInstall.
    /// </summary>
    public required string LicenseJwt { get; init; }
}
