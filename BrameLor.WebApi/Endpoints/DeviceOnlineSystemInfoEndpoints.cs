using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Security;
using BrameLor.Application.Devices;

namespace BrameLor.WebApi.Endpoints;

public static class DeviceOnlineSystemInfoEndpoints
{
    /// <summary>How long an administrator's request waits for the client (its report call allows 20 s).</summary>
    public static readonly TimeSpan ReportTimeout = TimeSpan.FromSeconds(20);

    public static IEndpointRouteBuilder MapDeviceOnlineSystemInfoEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("api/v1/device-online-system-info").RequireAuthorization();

        // An administrator asks a connected client instance for its system report.
        group.MapGet("{clientInstanceId:guid}", async (Guid clientInstanceId, IDeviceOnlineSystemInfoRequestService requests, CancellationToken ct) =>
            Results.Ok(await requests.TryRequestAsync(clientInstanceId, ReportTimeout, ct) ?? throw new NotFoundException("Клиент не в сети или не ответил.")))
            .RequireAuthorization(policy => policy.RequireRole(SystemRoles.Admin));

        // The client's answer to RequestDeviceOnlineSystemInfo.
        group.MapPost("report", (DeviceOnlineSystemInfoReportRequest request, IDeviceOnlineSystemInfoRequestService requests) =>
            requests.TryComplete(request.RequestId, request.Report) ? Results.Ok() : throw new NotFoundException("Запрос не найден или истёк."));

        return app;
    }
}
