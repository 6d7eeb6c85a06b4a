namespace BrameLor.Wpf.Services.BugReports;

/// <summary>
/// Sends the user's bug report to the server, with the tail of the client's log when asked.
/// </summary>
public interface IBugReportService
{
    Task ReportAsync(string title, string description, bool includeLogFile, CancellationToken cancellationToken = default);
}
