namespace BrameLor.Domain.Entities;

/// <summary>
/// One step of deploying the client to a device.
/// </summary>
public class DeviceDeploymentLog
{
    public Guid Id { get; set; }
}
