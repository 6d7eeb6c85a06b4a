namespace BrameLor.Domain.Entities;

/// <summary>
/// A managed computer.
/// </summary>
public class Device
{
    public Guid Id { get; set; }
}
