using BrameLor.Application.Licensing;

namespace BrameLor.Wpf.Services.Licensing;

/// <summary>
/// Reads the server's licence status.
/// </summary>
public interface ILicenseApiClient
{
    Task<LicenseStatusDto?> GetStatusAsync(CancellationToken cancellationToken = default);
}
