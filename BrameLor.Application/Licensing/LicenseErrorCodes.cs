/*
 * Defines the errorCode string values for licensing failures, one per cause: invalid license,
 * missing module, seat limit, version, machine fingerprint, expired trial and clock.
 */
namespace BrameLor.Application.Licensing;

/// <summary>Коды ответов лицензионного геймута (JSON поле <c>errorCode</c>, клиентские ошибки).</summary>
public static class LicenseErrorCodes
{
    public const string Invalid = "LICENSE_INVALID";
    public const string Module = "LICENSE_MODULE";
    public const string Seats = "LICENSE_SEATS";
    public const string Version = "LICENSE_VERSION";
    public const string Fingerprint = "LICENSE_FINGERPRINT";
    public const string TrialExpired = "LICENSE_TRIAL_EXPIRED";
    public const string Clock = "LICENSE_CLOCK";
}
