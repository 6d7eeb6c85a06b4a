namespace BrameLor.Application.Licensing;

/// <summary>
/// Чистая логика проверки лицензии (без БД и криптографии) — для unit-тестов.
/// </summary>
public static class LicenseRules
{
    /// <summary>Env, в которых bypass лицензии разрешён (Development, Test/CI).</summary>
    public const string BypassEnvironmentDevelopment = "Development";
    public const string BypassEnvironmentTest = "Test";

    public static bool IsBuildCovered(DateOnly buildDate, DateOnly supportUntil) =>
        buildDate <= supportUntil;

    /// <summary>
    /// Strictly less: with 10 seats and 10 active users, adding is refused.
    /// </summary>
    public static bool CanAddActiveUser(int activeCount, int maxUsers) =>
        activeCount < maxUsers;

    /// <summary>
    /// Zero means no seat limit is configured and int.MaxValue means unlimited, so neither is
    /// reported as over the limit.
    /// </summary>
    public static bool IsOverSeatLimit(int usedSeats, int maxUsers) =>
        maxUsers > 0 && maxUsers != int.MaxValue && usedSeats > maxUsers;

    public static bool HasModule(IReadOnlySet<LicenseModule> modules, LicenseModule module) =>
        modules.Contains(module);

    /// <summary>
    /// Файл обновления относится к действующему support-окну, если дата файла (UTC) <= supportUntil.
    /// </summary>
    public static bool IsUpdateFileCovered(DateTime fileUtc, DateOnly supportUntil) =>
        DateOnly.FromDateTime(DateTime.SpecifyKind(fileUtc, DateTimeKind.Utc)) <= supportUntil;

    /// <summary>
    /// Детекция отката системных часов: utcNow заметно раньше последнего известного (включая допуск NTP/DST).
    /// </summary>
    public static bool IsClockRolledBack(DateTime utcNow, DateTime lastSeenUtc, TimeSpan threshold) =>
        utcNow + TimeSpan.FromSeconds(1) < lastSeenUtc - threshold;

    /// <summary>
    /// Включать ли bypass (пустой LicenseFile) для указанного окружения.
    /// Без явного LicenseFile bypass включается только в Development и Test.
    /// </summary>
    public static bool IsBypassAllowedForEnvironment(string environmentName) =>
        !string.IsNullOrWhiteSpace(environmentName)
        && (string.Equals(environmentName, BypassEnvironmentDevelopment, StringComparison.OrdinalIgnoreCase)
            || string.Equals(environmentName, BypassEnvironmentTest, StringComparison.OrdinalIgnoreCase));

    public static HashSet<LicenseModule> ParseModules(string? claim)
    {
        return ParseModules(claim, out _);
    }

    /// <summary>
    /// Парсинг claim "modules" (строка через запятую) в набор <see cref="LicenseModule"/>.
    /// Незнакомые токены (после Trim) попадают в <paramref name="unknownTokens"/> (в исходном порядке).
    /// Алиасы: 1c -> Finance; time-tracking -> TimeTracking.
    /// </summary>
    public static HashSet<LicenseModule> ParseModules(string? claim, out IReadOnlyList<string> unknownTokens)
    {
        HashSet<LicenseModule> set = [];
        List<string> unknown = [];
        if (string.IsNullOrWhiteSpace(claim))
        {
            unknownTokens = unknown;
            return set;
        }

        // Commas, spaces and semicolons all separate tokens, so "vfs; mail ai" yields three
        // modules.
        foreach (string raw in claim.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (TryParseModule(raw, out LicenseModule module))
                set.Add(module);
            else
                unknown.Add(raw);

        unknownTokens = unknown;
        return set;
    }

    /// <summary>
    /// Finance is written as "finance", so a parse and re-emit turns the "1c" alias into its
    /// canonical token.
    /// </summary>
    public static string ToClaimToken(LicenseModule module) => module switch
    {
        LicenseModule.Vfs => "vfs",
        LicenseModule.Finance => "finance",
        LicenseModule.TimeTracking => "timetracking",
        LicenseModule.WebRtc => "webrtc",
        LicenseModule.Mail => "mail",
        LicenseModule.Ai => "ai",
        _ => module.ToString().ToLowerInvariant()
    };

    public static bool TryParseModule(string token, out LicenseModule module)
    {
        switch (token.Trim().ToLowerInvariant())
        {
            case "vfs":
                module = LicenseModule.Vfs;
                return true;
            case "finance":
            case "onec":
            case "1c":
                module = LicenseModule.Finance;
                return true;
            case "timetracking":
            case "time-tracking":
                module = LicenseModule.TimeTracking;
                return true;
            case "webrtc":
                module = LicenseModule.WebRtc;
                return true;
            case "mail":
                module = LicenseModule.Mail;
                return true;
            case "ai":
                module = LicenseModule.Ai;
                return true;
            default:
                // On failure the out value is Vfs only to satisfy the out parameter; callers must
                // check the return value.
                module = LicenseModule.Vfs;
                return false;
        }
    }
}
