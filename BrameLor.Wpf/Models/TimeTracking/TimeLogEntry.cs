using BrameLor.Application.TimeTracking.Common;

namespace BrameLor.Wpf.Models.TimeTracking;

/// <summary>
/// One time-log entry of a time report, as the server sends it.
/// </summary>
public class TimeLogEntry : TimeLogEntryDto
{
}
