/*
 * Loads every global setting without change tracking, projects each row to a GlobalSettingDto, and
 * returns them in a dictionary keyed by the setting's Key so callers can look a setting up by
 * name.
 */
using BrameLor.Application.Admin.Common;
using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Admin.Queries;

/// <summary>
/// Запрос на получение глобальных настроек системы.
/// </summary>
public record GetGlobalSettingsQuery : IRequest<Dictionary<string, GlobalSettingDto>>;

/// <summary>
/// Обработчик GetGlobalSettingsQuery.
/// </summary>
public class GetGlobalSettingsQueryHandler : IRequestHandler<GetGlobalSettingsQuery, Dictionary<string, GlobalSettingDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetGlobalSettingsQueryHandler> _logger;

    public GetGlobalSettingsQueryHandler(
        IApplicationDbContext context,
        ILogger<GetGlobalSettingsQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Dictionary<string, GlobalSettingDto>> Handle(GetGlobalSettingsQuery request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("⚙️ Получение глобальных настроек системы");

        // ToDictionaryAsync throws if two rows share a Key, and the default comparer makes key
        // lookups case-sensitive. An empty table yields an empty dictionary.
        var settings = await _context.GlobalSettings
            .AsNoTracking()
            .Select(s => new GlobalSettingDto(s.Key, s.Value, s.Description, s.UpdatedAt))
            .ToDictionaryAsync(s => s.Key, cancellationToken);

        _logger.LogInformation("✅ Получено {Count} глобальных настроек", settings.Count);

        return settings;
    }
}
