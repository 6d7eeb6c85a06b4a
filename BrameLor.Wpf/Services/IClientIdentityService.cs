using System;

namespace BrameLor.Wpf.Services;

/// <summary>
/// Identity lineage for one desktop client profile.
/// </summary>
public interface IClientIdentityService
{
    /// <summary>Creates ids on first use; idempotent afterwards.</summary>
    System.Guid GetClientInstanceId();

    /// <summary>Связанный ПК (машина); без разрешения DNS — сначала переменная COMPUTERNAME (Windows), затем Environment.MachineName.</summary>
    string GetHostname();

    /// <summary>С устройства: Windows — реестр MachineGuid; иначе пусто. Сервер накладывает собственное значение из сессии.</summary>
    string TryGetMachineId();

    /// <summary>
    /// Machine id may be an empty string off Windows, so callers must not treat empty as an error.
    /// </summary>
    string GetClientVersion();
}
