/*
 * Outcome of installing a licence: a success flag, a code and a message.
 */
namespace BrameLor.Application.Licensing;

public sealed class LicenseInstallResult
{
    public bool Success { get; init; }

    public string Code { get; init; }

    public string Message { get; init; } = string.Empty;
}
