using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrameLor.Application.Licensing;

namespace BrameLor.Wpf.Services.Licensing;

/// <summary>
/// In-memory кэш состояния лицензии + событие <see cref="Changed"/>,
/// которое срабатывает при каждом обновлении или сбросе кэша.
/// </summary>
public sealed class LicenseStatusStore : ILicenseStatusStore
{
    private LicenseStatusDto? _current;

    /// <inheritdoc />
    public LicenseStatusDto? Current => _current;

    /// <inheritdoc />
    public bool IsBusinessApiAllowed => _current?.IsBusinessApiAllowed ?? false;

    /// <inheritdoc />
    public event EventHandler? Changed;

    public bool HasModule(LicenseModule module)
    {
        if (_current == null) return false;
        if (_current.IsBypassed) return true;

        var token = LicenseRules.ToClaimToken(module);
        return _current.Modules.Any(m => string.Equals(m, token, StringComparison.OrdinalIgnoreCase));
    }

    public async Task RefreshAsync(ILicenseApiClient client, CancellationToken cancellationToken = default)
    {
        _current = await client.GetStatusAsync(cancellationToken);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        _current = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
