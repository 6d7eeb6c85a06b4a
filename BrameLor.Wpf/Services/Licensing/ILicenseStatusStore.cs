using BrameLor.Application.Licensing;

namespace BrameLor.Wpf.Services.Licensing;

/// <summary>
/// The licence status last read from the server, and the modules it allows.
/// </summary>
public interface ILicenseStatusStore
{
    LicenseStatusDto? Current { get; }
    bool IsBusinessApiAllowed { get; }
    event EventHandler? Changed;
    bool HasModule(LicenseModule module);
    Task RefreshAsync(ILicenseApiClient client, CancellationToken cancellationToken = default);
    void Clear();
}
