/*
 * Formats how long ago a timestamp was in minutes, hours or days, switching to a dd.MM.yyyy date
 * after a week.
 */
namespace BrameLor.Wpf.Helpers;

/// <summary>
/// Относительное время («5 мин назад») для отметок в UTC.
/// </summary>
public static class RelativeTimeFormatter
{
    public static string Format(DateTime utc)
    {
        // Any kind other than Utc, including Local, is relabelled as UTC before conversion.
        var local = utc.Kind == DateTimeKind.Utc
            ? utc.ToLocalTime()
            : DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
        var elapsed = DateTime.Now - local;

        // Future times read as just now; counts truncate, so 90 minutes gives 1 hour.
        if (elapsed.TotalMinutes < 1)
            return "только что";

        if (elapsed.TotalHours < 1)
            return $"{(int)elapsed.TotalMinutes} мин назад";

        if (elapsed.TotalDays < 1)
            return $"{(int)elapsed.TotalHours} ч назад";

        if (elapsed.TotalDays < 7)
            return $"{(int)elapsed.TotalDays} дн назад";

        return local.ToString("dd.MM.yyyy");
    }
}
