// Stand-in replacing the Octodiff package, which is not served here.
namespace Octodiff.Diagnostics;

/// <summary>Taken by the signature and delta readers, as the package's callers hand one in; this stand-in reports no progress to it.</summary>
public interface IProgressReporter
{
    void ReportProgress(string operation, long currentPosition, long total);
}
