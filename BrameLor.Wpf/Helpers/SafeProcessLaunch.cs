/*
 * Starts child processes through the shell with the working directory forced to a temp or profile
 * folder outside the install directory.
 */
using System.Diagnostics;

namespace BrameLor.Wpf.Helpers;

/// <summary>Запуск дочерних процессов из рабочего Velopack-current с безопасным cwd.</summary>
public static class SafeProcessLaunch
{
    public static Process? Start(string fileName, string? arguments = null)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            UseShellExecute = true,
            WorkingDirectory = VelopackSafePaths.GetChildProcessWorkingDirectory(),
        };

        // Null or empty arguments leave Arguments unset.
        if (!string.IsNullOrEmpty(arguments))
        {
            startInfo.Arguments = arguments;
        }

        return Process.Start(startInfo);
    }

    /// <summary>
    /// This overload changes the caller's ProcessStartInfo in place and overwrites any
    /// WorkingDirectory or UseShellExecute the caller set.
    /// </summary>
    public static Process? Start(ProcessStartInfo startInfo)
    {
        startInfo.WorkingDirectory = VelopackSafePaths.GetChildProcessWorkingDirectory();
        startInfo.UseShellExecute = true;
        return Process.Start(startInfo);
    }
}
