/*
 * Explicitly numbered status values and operation kinds for deployment logging, so each member
 * keeps a fixed underlying value.
 */
namespace BrameLor.Domain.Enums;

public enum DeploymentLogStatus
{
    Started = 0,
    InProgress = 1,
    Success = 2,
    Failed = 3,
    Cancelled = 4
}

public enum DeploymentOperationType
{
    DeviceAdded = 0,
    NetworkScan = 1,
    PSRemotingEnabled = 2,
    PrerequisitesInstalled = 3,
    ClientInstalled = 4,
    ClientUpdated = 5,
    ClientUninstalled = 6,
    DeviceRemoved = 7,
    UserAuthorized = 8,
    StatusCheck = 9,
    AppStarted = 10,
    DeviceRenamed = 11
}
