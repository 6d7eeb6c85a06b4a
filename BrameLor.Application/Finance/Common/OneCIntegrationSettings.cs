namespace BrameLor.Application.Finance.Common;

public sealed class OneCIntegrationSettings
{
    /// <summary>
    /// Name of the configuration section these properties are bound from.
    /// </summary>
    public const string SectionName = "OneCIntegration";

    public string BaseUrl { get; set; } = string.Empty;
    public string Username { get; set; } = "svc-integration";
    public string Password { get; set; } = string.Empty;
    /// <summary>
    /// Request timeout in seconds; 60 unless configured otherwise.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 60;

    /// <summary>Интервал фоновой синхронизации проводок, минуты.</summary>
    public int SyncIntervalMinutes { get; set; } = 60;

    /// <summary>Глубина выборки при обычной синхронизации (дни от текущей даты).</summary>
    public int SyncLookbackDays { get; set; } = 365;

    /// <summary>При false фоновая синхронизация не выполняется.</summary>
    public bool Enabled { get; set; } = true;
}
