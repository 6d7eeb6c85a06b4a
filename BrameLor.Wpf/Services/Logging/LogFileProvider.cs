using System;
using System.IO;
using System.Text;

namespace BrameLor.Wpf.Services.Logging;

/// <summary>
/// Провайдер пути текущего лог-файла.
/// </summary>
public sealed class LogFileProvider : ILogFileProvider
{
    public string? CurrentLogFilePath { get; private set; }

    public void SetCurrentLogFilePath(string path) => CurrentLogFilePath = path;

    public string? ReadTailForBugReport(int maxBytes = 64 * 1024)
    {
        if (string.IsNullOrWhiteSpace(CurrentLogFilePath) || !File.Exists(CurrentLogFilePath))
            return null;
        try
        {
            using var fs = new FileStream(CurrentLogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var len = fs.Length;
            var start = (int)Math.Min(maxBytes, len);
            fs.Seek(-start, SeekOrigin.End);
            var buf = new byte[start];
            fs.Read(buf, 0, start);
            return Encoding.UTF8.GetString(buf);
        }
        catch
        {
            return null;
        }
    }
}
