/*
 * Holds the licence state that LicenseSeatGuard reads through ILicenseService.Current. The
 * defaults describe an absent, invalid licence with zero seats and no modules. Bypass builds the
 * unlimited state instead.
 */
namespace BrameLor.Application.Licensing;

/// <summary>
/// Состояние лицензии после инициализации (чтение с диска или bypass).
/// </summary>
public sealed class LicenseSnapshot
{
    /// <summary>Файл лицензии найден и подпись проверена.</summary>
    public bool IsPresent { get; init; }

    /// <summary>Подпись валидна, срок и сборка в пределах лицензии.</summary>
    public bool IsValid { get; init; }

    public string Licensee { get; init; } = string.Empty;

    public string LicenseId { get; init; } = string.Empty;

    public string LicenseType { get; init; } = "perpetual";

    /// <summary>
    /// The default of zero makes LicenseSeatGuard block adding users. LicenseRules.IsOverSeatLimit
    /// ignores int.MaxValue, which Bypass uses.
    /// </summary>
    public int MaxUsers { get; init; }

    /// <summary>
    /// Empty by default, so LicenseRules.HasModule reports false for every module.
    /// </summary>
    public IReadOnlySet<LicenseModule> Modules { get; init; } = new HashSet<LicenseModule>();

    /// <summary>
    /// This is the upper bound for LicenseRules.IsBuildCovered and IsUpdateFileCovered. The default
    /// equals DateOnly.MinValue. Bypass sets MaxValue, so any date passes.
    /// </summary>
    public DateOnly SupportUntil { get; init; }

    public DateTime? TrialExpiresAtUtc { get; init; }

    public string FingerprintClaim { get; init; } = string.Empty;

    public bool FingerprintMatches { get; init; }

    public bool IsSupportActive { get; init; }

    public string? ErrorCode { get; init; }

    public string? ErrorMessage { get; init; }

    /// <summary>Bypass при отсутствии файла в Development.</summary>
    public static LicenseSnapshot Bypass() => new()
    {
        IsPresent = true,
        IsValid = true,
        Licensee = "Bypass (Development/Test)",
        LicenseId = "bypass",
        LicenseType = "perpetual",
        MaxUsers = int.MaxValue,
        Modules = new HashSet<LicenseModule>
        {
            LicenseModule.Vfs,
            LicenseModule.Finance,
            LicenseModule.TimeTracking,
            LicenseModule.WebRtc,
            LicenseModule.Mail,
            LicenseModule.Ai
        },
        SupportUntil = DateOnly.MaxValue,
        FingerprintClaim = "*",
        FingerprintMatches = true,
        IsSupportActive = true
    };
}
