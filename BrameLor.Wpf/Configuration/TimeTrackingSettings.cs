namespace BrameLor.Wpf.Configuration;

/// <summary>Настройки клиентского TTL кэша и эвристик отчетов времени.</summary>
public sealed class TimeTrackingSettings
{
    /// <summary>
    /// Bound from the "TimeTracking" section.
    /// </summary>
    public const string SectionName = "TimeTracking";

    /// <summary>TTL кэша задач и проектов (минуты). По умолчанию 60 минут.</summary>
    public const int DefaultLookupCacheTtlMinutes = 60;

    /// <summary>
    /// Minutes the lookup cache keeps tasks and projects before reloading; default 60.
    /// </summary>
    public int LookupCacheTtlMinutes { get; set; } = DefaultLookupCacheTtlMinutes;
    public WeakAssociationSettings WeakAssociation { get; set; } = new();
}

/// <summary>
/// Soft linking of tracked time to a recently opened task: each repeat open adds the increment, and
/// reaching the threshold offers to attach.
/// </summary>
public sealed class WeakAssociationSettings
{
    /// <summary>Мягкое сопоставление с задачей: ровно одна минута после последнего взаимодействия с задачей (одно открытие деталей задачи и т.п.).</summary>
    public int WindowAfterTaskInteractionMinutes { get; set; } = 1;

    /// <summary>
    /// With the defaults (+1 per open, threshold 10) the prompt appears after ten opens.
    /// </summary>
    public int StrengthThresholdForAttachPrompt { get; set; } = 10;
    public int StrengthIncrementOnRepeatOpen { get; set; } = 1;
}
