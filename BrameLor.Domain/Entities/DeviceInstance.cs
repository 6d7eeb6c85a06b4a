namespace BrameLor.Domain.Entities;

/// <summary>
/// A client installation on a device.
/// </summary>
public class DeviceInstance
{
    public Guid Id { get; set; }
}
