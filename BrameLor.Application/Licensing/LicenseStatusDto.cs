/*
 * Flat licence status for callers. It mirrors LicenseSnapshot fields and adds seat usage and block
 * details. Modules are carried as strings rather than LicenseModule values.
 */
namespace BrameLor.Application.Licensing;

public sealed class LicenseStatusDto
{
    public bool IsBypassed { get; init; }

    public bool IsBusinessApiAllowed { get; init; }

    public string Licensee { get; init; } = string.Empty;

    public string LicenseId { get; init; } = string.Empty;

    public string LicenseType { get; init; } = string.Empty;

    public int MaxUsers { get; init; }

    public int UsedSeats { get; init; }

    public bool IsOverSeatLimit { get; init; }

    /// <summary>
    /// Empty rather than null by default, so callers can enumerate it without a check.
    /// </summary>
    public IReadOnlyList<string> Modules { get; init; } = Array.Empty<string>();

    public DateOnly? SupportUntil { get; init; }

    public bool IsSupportActive { get; init; }

    public bool FingerprintMatches { get; init; }

    public DateOnly? BuildDate { get; init; }

    public string? BlockCode { get; init; }

    public string? BlockMessage { get; init; }
}
