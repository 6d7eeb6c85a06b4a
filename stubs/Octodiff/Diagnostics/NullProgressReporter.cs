// Stand-in replacing the Octodiff package, which is not served here.
namespace Octodiff.Diagnostics;

/// <summary>A progress reporter that ignores every report.</summary>
public class NullProgressReporter : IProgressReporter
{
    public void ReportProgress(string operation, long currentPosition, long total) { }
}
