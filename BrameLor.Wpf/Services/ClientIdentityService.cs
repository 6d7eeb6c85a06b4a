/*
 * Returns the client's identity values, caching each one in this instance after the first
 * successful read. A getter returns its cached value when set and non-blank (non-empty for the
 * instance id); otherwise it recomputes, caches and returns. The instance id is kept in secure
 * storage under "client_instance_id", so it stays stable across starts. Hostname falls back to
 * Environment.MachineName. A machine id failure returns null without caching, so the next call
 * retries. The version comes from the update service.
 */
using BrameLor.Wpf.Services.Updates;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.Services;

/// <summary>
/// Best-effort источник идентичности клиентского инстанса.
/// Устойчивый ClientInstanceId хранится в SecureStorage; hostname всегда доступен.
/// Также даёт MachineId (суррогат по machine_guid/BIOS UUID) и ClientVersion для диагностики.
/// </summary>
public sealed class ClientIdentityService : IClientIdentityService
{
    private const string ClientInstanceIdStorageKey = "client_instance_id";

    private readonly ILogger<ClientIdentityService> _logger;
    private readonly ISecureStorageService _secureStorageService;
    private readonly IMachineIdentifier _machineIdentifier;
    private readonly IUpdateService _updateService;

    private Guid? _cachedClientInstanceId;
    private string? _cachedHostname;
    private string? _cachedMachineId;
    private string? _cachedClientVersion;

    public ClientIdentityService(
        ILogger<ClientIdentityService> logger,
        ISecureStorageService secureStorageService,
        IMachineIdentifier machineIdentifier,
        IUpdateService updateService)
    {
        _logger = logger;
        _secureStorageService = secureStorageService;
        _machineIdentifier = machineIdentifier;
        _updateService = updateService;
    }

    public Guid GetClientInstanceId()
    {
        // Guid.Empty counts as unset, so an all-zero value is never handed out.
        if (_cachedClientInstanceId.HasValue && _cachedClientInstanceId.Value != Guid.Empty)
        {
            return _cachedClientInstanceId.Value;
        }

        try
        {
            var raw = _secureStorageService.Retrieve(ClientInstanceIdStorageKey);
            // A stored value that is missing, not a GUID or all zeros is replaced by a new GUID
            // and saved.
            if (!Guid.TryParse(raw, out var parsed) || parsed == Guid.Empty)
            {
                parsed = Guid.NewGuid();
                _secureStorageService.Save(ClientInstanceIdStorageKey, parsed.ToString());
            }

            _cachedClientInstanceId = parsed;
            return parsed;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось получить ClientInstanceId из хранилища, используем временный GUID");
            var fallback = Guid.NewGuid();
            // The fallback is kept for this instance's lifetime but not saved, so the next start
            // reads storage again.
            _cachedClientInstanceId = fallback; // best-effort (иначе будем каждый раз регенерить)
            return fallback;
        }
    }

    public string GetHostname()
    {
        // A blank hostname gets cached but fails this check, so the next call asks
        // MachineIdentifier again.
        if (!string.IsNullOrWhiteSpace(_cachedHostname))
        {
            return _cachedHostname;
        }

        try
        {
            _cachedHostname = _machineIdentifier.GetHostname();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Не удалось получить hostname через MachineIdentifier, используем Environment.MachineName");
            // Any failure of MachineIdentifier falls back to the OS machine name, so this getter
            // itself does not throw.
            _cachedHostname = Environment.MachineName;
        }

        return _cachedHostname;
    }

    public string? TryGetMachineId()
    {
        if (!string.IsNullOrWhiteSpace(_cachedMachineId))
        {
            return _cachedMachineId;
        }

        try
        {
            // A blank id is returned but not reused from cache, so the next call fetches it again.
            _cachedMachineId = _machineIdentifier.GetMachineId();
            return _cachedMachineId;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Не удалось получить MachineId (best-effort).");
            return null;
        }
    }

    public string GetClientVersion()
    {
        if (!string.IsNullOrWhiteSpace(_cachedClientVersion))
        {
            return _cachedClientVersion;
        }

        var version = _updateService.CurrentVersion;
        _cachedClientVersion = $"{version.Major}.{version.Minor}.{version.Build}";
        return _cachedClientVersion;
    }
}
