/*
 * Converts stored date-time values to local time for display, for both the plain and nullable
 * overloads.
 */
using System;

namespace BrameLor.Wpf.Helpers;

/// <summary>Конвертация UTC в локальное время для отображения в UI.</summary>
public static class UtcDisplayTime
{
    public static DateTime ToLocal(DateTime value)
    {
        // A value of Unspecified kind is treated as UTC before conversion. A Local value is
        // returned as is, so converting twice is harmless.
        return value.Kind switch
        {
            DateTimeKind.Utc => value.ToLocalTime(),
            DateTimeKind.Local => value,
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime(),
        };
    }

    public static DateTime? ToLocal(DateTime? value)
    {
        return value.HasValue ? ToLocal(value.Value) : null;
    }
}
