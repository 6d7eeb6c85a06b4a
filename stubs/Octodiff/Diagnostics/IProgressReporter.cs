// Stand-in replacing the Octodiff package, which is not served here.
namespace Octodiff.Diagnostics;

/// <summary>Receives progress of a long signature or delta operation.</summary>
public interface IProgressReporter
{
    void ReportProgress(string operation, long currentPosition, long total);
}
