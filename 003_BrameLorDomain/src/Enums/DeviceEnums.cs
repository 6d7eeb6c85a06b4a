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
/// Numbers do not follow time order: DueToday is 4 while Overdue is 0.
/// </summary>
public enum TaskDeadlineReminderKind
{
    Overdue = 0,
    Day1 = 1,
    Day2 = 2,
    Day3 = 3,
    DueToday = 4
}

public enum DeviceStatus
{
    Pending = 0,
    Deploying = 1,
    Deployed = 2,
    Active = 3,
    Offline = 4
}
