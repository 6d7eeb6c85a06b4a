namespace BrameLor.Wpf.Services.Logging;

/// <summary>
/// Провайдер путей к лог-файлам для отчёта об ошибке и диагностических задач.
/// </summary>
public interface ILogFileProvider
{
    /// <summary>Путь к активному лог-файлу сегодняшнего дня, или <c>null</c> если недоступен.</summary>
    string? CurrentLogFilePath { get; }

    /// <summary>Устанавливает путь к текущему лог-файлу.</summary>
    void SetCurrentLogFilePath(string path);

    /// <summary>Читает последние <paramref name="maxBytes"/> байт лога для отчёта об ошибке (не бросает).</summary>
    string? ReadTailForBugReport(int maxBytes = 64 * 1024);
}
