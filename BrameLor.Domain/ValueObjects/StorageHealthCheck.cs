namespace BrameLor.Domain.ValueObjects;

/// <summary>
/// What a storage backend reports of its own health.
/// </summary>
public class StorageHealthCheck
{
}
