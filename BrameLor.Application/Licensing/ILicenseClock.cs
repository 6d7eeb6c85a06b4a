namespace BrameLor.Application.Licensing;

/// <summary>Единый источник времени для лицензии (тесты подменяют <see cref="UtcNow"/>).</summary>
public interface ILicenseClock
{
    /// <summary>
    /// License checks read this instead of DateTime.UtcNow, so substituting it covers all of them.
    /// </summary>
    DateTime UtcNow { get; }
}
