using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BrameLor.Application.Licensing;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.Services.Licensing;

/// <summary>
/// Клиент статуса лицензии — /api/v1/license/* сервера.
/// </summary>
public sealed class LicenseApiClient : ILicenseApiClient
{
    private readonly HttpClient _http;
    private readonly ILogger<LicenseApiClient> _logger;

    public LicenseApiClient(HttpClient http, ILogger<LicenseApiClient> logger)
    {
        _http = http;
        _logger = logger;
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public async Task<LicenseStatusDto?> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await _http.GetAsync("api/v1/license/status", cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("GET license/status: HTTP {Status}", (int)response.StatusCode);
                return null;
            }

            return await response.Content.ReadFromJsonAsync<LicenseStatusDto>(JsonOptions, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "GET license/status не удался");
            return null;
        }
    }
}
