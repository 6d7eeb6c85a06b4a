namespace BrameLor.Application.Licensing;

/// <summary>Текущее состояние лицензии после загрузки файла и время выпуска сборки.</summary>
public interface ILicenseService
{
    bool IsBypassed { get; }

    bool IsBusinessApiAllowed { get; }

    LicenseSnapshot Current { get; }

    /// <summary>
    /// Nullable code and message describing why business access is blocked.
    /// </summary>
    string? BlockCode { get; }

    string? BlockMessage { get; }

    DateOnly BuildDate { get; }

    bool HasModule(LicenseModule module);

    /// <summary>Отпечаток для привязки к машине (тот же, что в <c>fp</c> лицензии). Тот же алгоритм в клиенте/worker.</summary>
    string GetMachineFingerprint();

    /// <summary>
    /// Takes the license JWT as text and reports the outcome through the returned result.
    /// </summary>
    LicenseInstallResult TryInstall(string licenseJwt);

    /// <summary>Повторно прочитать файл с диска и обновить состояние.</summary>
    void Reload();
}
