namespace BrameLor.Application.Licensing;

/// <summary>Имена claims лицензионного JWT (issuer <c>BrameLor</c>).</summary>
public static class LicenseClaimNames
{
    /// <summary>
    /// Issuer and Audience must match the values in the license JWT.
    /// </summary>
    public const string Issuer = "BrameLor";
    public const string Audience = "BrameLor.Api";

    public const string LicenseType = "license_type";
    public const string MaxUsers = "max_users";
    public const string Modules = "modules";
    public const string SupportUntil = "support_until";
    /// <summary>Отпечаток машины (SHA256 hex) или "*".</summary>
    public const string Fingerprint = "fp";

    /// <summary>
    /// These are the allowed values of the license_type claim.
    /// </summary>
    public const string TypePerpetual = "perpetual";
    public const string TypeTrial = "trial";

    /// <summary>
    /// A fingerprint claim equal to "*" is not bound to any machine.
    /// </summary>
    public const string AnyFingerprint = "*";

    /// <summary>Срок экспорта <c>exp</c> у perpetual-файлов: JWT не «протухает».</summary>
    public const int PerpetualJwtExpiryYears = 500;
}
