namespace BrameLor.Domain.Entities;

/// <summary>
/// Credentials kept for reaching a device.
/// </summary>
public class DeviceCredential
{
    public Guid Id { get; set; }
}
