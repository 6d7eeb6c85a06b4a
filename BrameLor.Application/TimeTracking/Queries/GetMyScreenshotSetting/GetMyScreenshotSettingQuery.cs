/*
 * Tells the current user whether their screenshots are enabled. The handler reads the user id and
 * roles from the current-user service, hands the decision to IScreenshotSettingsService and wraps
 * the boolean in a DTO. The query carries no parameters because the user always comes from the
 * request context.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.TimeTracking.Common;
using MediatR;

namespace BrameLor.Application.TimeTracking.Queries.GetMyScreenshotSetting;

public record GetMyScreenshotSettingQuery : IRequest<MyScreenshotSettingDto>;

public class GetMyScreenshotSettingQueryHandler : IRequestHandler<GetMyScreenshotSettingQuery, MyScreenshotSettingDto>
{
    private readonly ICurrentUserService _currentUserService;
    private readonly IScreenshotSettingsService _screenshotSettingsService;

    public GetMyScreenshotSettingQueryHandler(
        ICurrentUserService currentUserService,
        IScreenshotSettingsService screenshotSettingsService)
    {
        _currentUserService = currentUserService;
        _screenshotSettingsService = screenshotSettingsService;
    }

    public async Task<MyScreenshotSettingDto> Handle(GetMyScreenshotSettingQuery request, CancellationToken cancellationToken)
    {
        // A request without an authenticated user id fails here, before any settings lookup.
        var currentUserId = _currentUserService.UserId ?? throw new UnauthorizedAccessException("Пользователь не авторизован");

        // Roles are passed as given; the shown settings service treats a null list as holding no
        // protected role.
        var screenshotsEnabled = await _screenshotSettingsService.AreScreenshotsEnabledAsync(
            currentUserId,
            _currentUserService.UserRoles,
            cancellationToken);

        return new MyScreenshotSettingDto
        {
            ScreenshotsEnabled = screenshotsEnabled
        };
    }
}
