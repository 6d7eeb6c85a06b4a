/*
 * Pure calculations for deadline reminders. They cover the working-hour window, the three daily
 * scan slots starting at 8, 12 and 16, the reminder kind for a deadline relative to today, the UTC
 * range of deadlines to query, idempotency keys, message text and notification type. Conversions
 * into a zone go through ToTimeZone, which treats Unspecified values as UTC. The scan window
 * (yesterday through today+3) covers exactly the day offsets −1..3 that ResolveReminderKind maps
 * to a kind.
 */
using BrameLor.Domain.Enums;

namespace BrameLor.Application.Tasks.Common;

public static class TaskDeadlineReminderHelper
{
    public const int WorkHourStart = 8;
    /// <summary>
    /// 18 is the last working hour, inclusive. Hours 18:00–18:59 still count as working, which is
    /// why the exclusive bound is 19.
    /// </summary>
    public const int WorkHourEnd = 18;
    /// <summary>Exclusive upper bound of working hours (8..18).</summary>
    public const int WorkHourEndExclusive = 19;
    public const int ReminderLogRetentionDays = 2;

    /// <summary>
    /// These starts match the values hard-coded in GetCurrentScanSlotStart and
    /// IsPreferredHourInScanSlot.
    /// </summary>
    public static readonly int[] ScanSlotHours = [8, 12, 16];

    /// <summary>Дни проверки: вчера, сегодня и следующие 3 календарных дня.</summary>
    public const int ScanWindowDaysBefore = 1;
    public const int ScanWindowDaysAfter = 3;

    /// <summary>
    /// Defaults to the server's zone. For example, created 06:30 local gives 8, 21:10 gives 18, and
    /// 14:05 gives 14.
    /// </summary>
    public static int ClampPreferredNotifyHour(DateTime createdAt, TimeZoneInfo? timeZone = null)
    {
        var tz = timeZone ?? TimeZoneInfo.Local;
        var local = ToTimeZone(createdAt, tz);
        return Math.Clamp(local.Hour, WorkHourStart, WorkHourEnd);
    }

    /// <summary>Начало слота проверки по локальному времени сервера; null вне слотов.</summary>
    public static int? GetCurrentScanSlotStart(DateTime nowLocal)
    {
        // Hours 8–11 give 8, 12–15 give 12, and 16–18 give 16. For example, 18:45 gives 16, while
        // 19:00 or 07:00 gives null. Those are exactly the hours where ShouldDeferToMorning
        // returns true.
        var hour = nowLocal.Hour;
        if (hour is >= 8 and <= 11) return 8;
        if (hour is >= 12 and <= 15) return 12;
        if (hour is >= 16 and <= WorkHourEnd) return 16;
        return null;
    }

    /// <summary>До 08:00 и после 19:00 — перенос на утренний слот 8:00–11:00.</summary>
    public static bool ShouldDeferToMorning(DateTime nowLocal)
    {
        // 18:59 has hour 18, so it returns false. 19:00 and 07:59 return true.
        var hour = nowLocal.Hour;
        return hour < WorkHourStart || hour >= WorkHourEndExclusive;
    }

    public static bool IsPreferredHourInScanSlot(int preferredHour, int scanSlotStart, bool includeDeferredCatchUp = false)
    {
        // Same ranges as GetCurrentScanSlotStart. Any other slot start is never in window.
        var inWindow = scanSlotStart switch
        {
            8 => preferredHour is >= 8 and <= 11,
            12 => preferredHour is >= 12 and <= 15,
            16 => preferredHour is >= 16 and <= WorkHourEnd,
            _ => false
        };
        if (inWindow)
            return true;

        // Catch-up only applies in the 8 slot. There, preferred hours 12–18 also match, so a
        // preferred hour of 15 passes at 08:xx when the flag is set.
        return includeDeferredCatchUp && scanSlotStart == WorkHourStart && preferredHour is >= 12 and <= WorkHourEnd;
    }

    public static DateTime GetReminderLogRetentionCutoffUtc(DateTime? utcNow = null)
    {
        var now = utcNow ?? DateTime.UtcNow;
        // Local or Unspecified input goes through ToUniversalTime, which reads Unspecified as
        // local time, before two days are subtracted.
        if (now.Kind != DateTimeKind.Utc)
            now = DateTime.SpecifyKind(now.ToUniversalTime(), DateTimeKind.Utc);

        return now.AddDays(-ReminderLogRetentionDays);
    }

    public static TaskDeadlineReminderKind? ResolveReminderKind(DateOnly deadlineDate, DateOnly today)
    {
        // A deadline tomorrow gives 1, so Deadline1DayBefore. Two days overdue gives −2, so null
        // and no reminder.
        var diff = deadlineDate.DayNumber - today.DayNumber;
        return diff switch
        {
            3 => TaskDeadlineReminderKind.Deadline3DaysBefore,
            2 => TaskDeadlineReminderKind.Deadline2DaysBefore,
            1 => TaskDeadlineReminderKind.Deadline1DayBefore,
            0 => TaskDeadlineReminderKind.DeadlineToday,
            -1 => TaskDeadlineReminderKind.OverdueDay1,
            _ => null
        };
    }

    /// <summary>Границы UTC для выборки задач.</summary>
    public static (DateTime fromUtc, DateTime toUtc) GetScanDeadlineUtcRange(
        DateOnly todayLocal,
        TimeZoneInfo? timeZone = null)
    {
        var tz = timeZone ?? TimeZoneInfo.Local;
        // For local day D, the range runs from D−1 00:00 up to D+4 00:00, which is the midnight
        // right after the last scanned day D+3.
        var fromLocal = todayLocal.AddDays(-ScanWindowDaysBefore).ToDateTime(TimeOnly.MinValue);
        var toLocal = todayLocal.AddDays(ScanWindowDaysAfter + 1).ToDateTime(TimeOnly.MinValue);
        // Unspecified kind makes ConvertTimeToUtc read the value as wall-clock time in tz.
        var fromUtc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(fromLocal, DateTimeKind.Unspecified), tz);
        var toUtc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(toLocal, DateTimeKind.Unspecified), tz);
        return (fromUtc, toUtc);
    }

    /// <summary>
    /// The key joins the hyphenated task id, user id, numeric kind and deadline date with '|'. The
    /// same task, user, kind and date always give the same key, and a different kind gives a
    /// different one.
    /// </summary>
    public static string BuildIdempotencyKey(Guid taskId, long userId, TaskDeadlineReminderKind kind, DateOnly deadlineDate) =>
        $"{taskId:D}|{userId}|{(int)kind}|{deadlineDate:yyyy-MM-dd}";

    public static string BuildMessage(
        TaskDeadlineReminderKind kind,
        string taskTitle,
        DateTime deadline)
    {
        // Formats in the server's local zone via ToLocalTime, which reads an Unspecified value as
        // UTC.
        var dateText = deadline.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        // Any kind not listed gets the generic reminder text.
        return kind switch
        {
            TaskDeadlineReminderKind.Deadline3DaysBefore =>
                $"Дедлайн задачи '{taskTitle}' через 3 дня ({dateText})",
            TaskDeadlineReminderKind.Deadline2DaysBefore =>
                $"Дедлайн задачи '{taskTitle}' через 2 дня ({dateText})",
            TaskDeadlineReminderKind.Deadline1DayBefore =>
                $"Дедлайн задачи '{taskTitle}' завтра ({dateText})",
            TaskDeadlineReminderKind.DeadlineToday =>
                $"Дедлайн задачи '{taskTitle}' сегодня ({dateText})",
            TaskDeadlineReminderKind.OverdueDay1 =>
                $"Задача '{taskTitle}' просрочена (дедлайн {dateText})",
            _ => $"Напоминание о дедлайне задачи '{taskTitle}' ({dateText})"
        };
    }

    /// <summary>
    /// Only OverdueDay1 maps to "TaskOverdue". Every other kind counts as approaching.
    /// </summary>
    public static string ToNotificationType(TaskDeadlineReminderKind kind) =>
        kind == TaskDeadlineReminderKind.OverdueDay1
            ? "TaskOverdue"
            : "DeadlineApproaching";

    public static DateTime ToTimeZone(DateTime value, TimeZoneInfo timeZone)
    {
        // Utc is kept and Local is converted, while Unspecified is assumed to already hold UTC.
        var utc = value.Kind == DateTimeKind.Utc
            ? value
            : value.Kind == DateTimeKind.Local
                ? value.ToUniversalTime()
                : DateTime.SpecifyKind(value, DateTimeKind.Utc);

        return TimeZoneInfo.ConvertTimeFromUtc(utc, timeZone);
    }

    /// <summary>
    /// For example, a deadline at 21:30 UTC in a UTC+3 zone is 00:30 local, so the date is the next
    /// day.
    /// </summary>
    public static DateOnly ToLocalDeadlineDate(DateTime deadlineAt, TimeZoneInfo? timeZone = null)
    {
        var tz = timeZone ?? TimeZoneInfo.Local;
        var local = ToTimeZone(deadlineAt, tz);
        return DateOnly.FromDateTime(local);
    }
}
