namespace BrameLor.Application.Licensing;

/// <summary>Классы возможностей внутри коммерческой (licensable) части.</summary>
public enum LicenseModule
{
    /// <summary>
    /// Implicit values 0 to 5 follow declaration order, so inserting a member renumbers every later
    /// one.
    /// </summary>
    Vfs,
    Finance,
    TimeTracking,
    WebRtc,
    Mail,
    Ai,
}
