using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Security;
using BrameLor.Application.Licensing;

namespace BrameLor.WebApi.Endpoints;

public static class LicenseEndpoints
{
    public static IEndpointRouteBuilder MapLicenseEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("api/v1/license").RequireAuthorization();

        // Any signed-in user may read the status. Only install is limited to Admin.
        group.MapGet("status", async (ILicenseService license, ILicenseSeatGuard seats, CancellationToken ct) =>
        {
            var current = license.Current;
            // Seats in use are counted on every call. IsOverSeatLimit compares this count with the
            // license's MaxUsers.
            var usedSeats = await seats.GetActiveUserCountAsync(ct);
            // SupportUntil is reported only when a license is present and is null otherwise.
            return Results.Ok(new LicenseStatusDto
            {
                IsBypassed = license.IsBypassed,
                IsBusinessApiAllowed = license.IsBusinessApiAllowed,
                Licensee = current.Licensee,
                LicenseId = current.LicenseId,
                LicenseType = current.LicenseType,
                MaxUsers = current.MaxUsers,
                UsedSeats = usedSeats,
                IsOverSeatLimit = LicenseRules.IsOverSeatLimit(usedSeats, current.MaxUsers),
                Modules = current.Modules.Select(LicenseRules.ToClaimToken).ToList(),
                SupportUntil = current.IsPresent ? current.SupportUntil : null,
                IsSupportActive = current.IsSupportActive,
                FingerprintMatches = current.FingerprintMatches,
                BuildDate = license.BuildDate,
                BlockCode = license.BlockCode,
                BlockMessage = license.BlockMessage
            });
        });

        group.MapPost("install", (InstallLicenseRequest request, ILicenseService license) =>
        {
            var result = license.TryInstall(request.LicenseJwt);
            // A failed install surfaces as a LicenseException with status 400, carrying the
            // service's message and code.
            return result.Success ? Results.Ok(result) : throw new LicenseException(result.Message, result.Code, StatusCodes.Status400BadRequest);
        }).RequireAuthorization(policy => policy.RequireRole(SystemRoles.Admin));

        return app;
    }
}
