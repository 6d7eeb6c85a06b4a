namespace BrameLor.Domain.Enums;

/// <summary>
/// Numbering starts at 1, leaving 0 as an unset value that names no identifier kind.
/// </summary>
public enum DeviceIdentifierType
{
    MachineId = 1,
    Hostname = 2,
    MacAddress = 3,
    MachineGuid = 4,
    HwFingerprint = 5
}

/// <summary>
/// Numbers do not follow time order: DeadlineToday is 4 while OverdueDay1 is 0.
/// </summary>
public enum TaskDeadlineReminderKind
{
    OverdueDay1 = 0,
    Deadline1DayBefore = 1,
    Deadline2DaysBefore = 2,
    Deadline3DaysBefore = 3,
    DeadlineToday = 4
}

public enum DeviceStatus
{
    Pending = 0,
    Deploying = 1,
    Deployed = 2,
    Active = 3,
    Offline = 4
}
