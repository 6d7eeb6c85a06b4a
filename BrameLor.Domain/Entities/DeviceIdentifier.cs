namespace BrameLor.Domain.Entities;

/// <summary>
/// One identifier of a device.
/// </summary>
public class DeviceIdentifier
{
    public Guid Id { get; set; }
}
