using System.Net.Http.Json;
using BrameLor.Wpf.Services.Logging;

namespace BrameLor.Wpf.Services.BugReports;

/// <summary>
/// POST api/bug-reports {title, description, log}; a failed request throws HttpRequestException.
/// </summary>
public class BugReportService : IBugReportService
{
    private readonly HttpClient _httpClient;
    private readonly ILogFileProvider _logFileProvider;

    public BugReportService(HttpClient httpClient, ILogFileProvider logFileProvider)
    {
        _httpClient = httpClient;
        _logFileProvider = logFileProvider;
    }

    public async Task ReportAsync(string title, string description, bool includeLogFile, CancellationToken cancellationToken = default)
    {
        // The log tail is read only when includeLogFile is true; otherwise Log is posted as null.
        var log = includeLogFile ? _logFileProvider.ReadTailForBugReport() : null;
        var response = await _httpClient.PostAsJsonAsync("api/bug-reports",
            new { Title = title, Description = description, Log = log }, cancellationToken);
        // Only the status code is checked; the response body is never read.
        response.EnsureSuccessStatusCode();
    }
}
