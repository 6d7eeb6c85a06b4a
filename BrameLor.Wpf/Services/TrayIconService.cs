/*
 * Owns the Windows Forms notification-area icon and its context menu, and manages the per-user Run
 * registry value that launches the executable at login. Initialize has to run before Show, Hide or
 * ShowBalloonTip do anything: it first syncs the Run value from configuration, then builds the
 * menu and icon and wires their clicks to the public events, leaving window handling to
 * subscribers. The registry methods log their own failures, and both the writer and the checker
 * build the command through BuildRunRegistryCommand so the two compare like for like. Dispose
 * hides and releases the icon and menu, and a second call does nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace BrameLor.Wpf.Services
{
    /// <summary>
    /// Сервис для управления иконкой в системном трее
    /// </summary>
    public class TrayIconService : ITrayIconService, IDisposable
    {
        /// <summary>
        /// Null until Initialize succeeds and again after Dispose; Show, Hide and ShowBalloonTip
        /// check it and do nothing while it is null.
        /// </summary>
        private NotifyIcon? _notifyIcon;
        private ContextMenuStrip? _contextMenu;
        private bool _isDisposed;
        private const string AutoStartRegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string AppName = "BrameLor";
        /// <summary>
        /// Same text as StartupArguments.Minimized, which the app checks at startup; the two must
        /// stay equal for a login launch to start in the tray.
        /// </summary>
        private const string MinimizedArgument = "--minimized";
        private const string ConfigAutoStartOnLoginKey = "TrayIcon:AutoStartOnLogin";
        /// <summary>
        /// Read with a default of true when absent, while the AutoStartOnLogin key defaults to
        /// false.
        /// </summary>
        private const string ConfigAutoStartMinimizedKey = "TrayIcon:StartMinimizedOnLogin";
        private readonly ILogger<TrayIconService> _logger;
        private readonly IConfiguration _configuration;

        public event EventHandler? TrayIconDoubleClicked;
        public event EventHandler? ShowRequested;
        public event EventHandler? ExitRequested;
        public event EventHandler? BalloonTipClicked;

        public TrayIconService(
            ILogger<TrayIconService> logger,
            IConfiguration configuration)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }

        /// <summary>
        /// Инициализация иконки в трее
        /// </summary>
        public void Initialize()
        {
            // A repeated call returns here, so the menu, icon and handlers are created at most
            // once per instance.
            if (_notifyIcon != null)
            {
                _logger.LogDebug("🔔 Иконка в трее уже инициализирована");
                return;
            }

            _logger.LogInformation("🔔 Инициализация иконки в системном трее");

            try
            {
                // Runs before the menu is built so the autostart item's initial check mark
                // reflects any value this sync has just written.
                TrySyncAutoStartFromConfiguration();

                // Создаем контекстное меню
                _contextMenu = new ContextMenuStrip();

                // Пункт "Показать" (жирный)
                var showMenuItem = new ToolStripMenuItem("Показать БайТерра");
                showMenuItem.Click += (s, e) => ShowRequested?.Invoke(this, EventArgs.Empty);
                showMenuItem.Font = new System.Drawing.Font(showMenuItem.Font, System.Drawing.FontStyle.Bold);
                _contextMenu.Items.Add(showMenuItem);

                // Автозапуск при старте Windows
                _contextMenu.Items.Add(new ToolStripSeparator());
                var autoStartMenuItem = new ToolStripMenuItem("Автозапуск при старте Windows")
                {
                    CheckOnClick = true,
                    Checked = IsAutoStartEnabled()
                };
                // CheckOnClick has already flipped Checked when Click fires, so the handler writes
                // the new state; it passes minimized true whatever StartMinimizedOnLogin says.
                autoStartMenuItem.Click += (s, e) =>
                {
                    SetAutoStart(autoStartMenuItem.Checked, minimized: true);
                    _logger.LogInformation("🔔 Автозапуск {Status}", autoStartMenuItem.Checked ? "включен" : "отключен");
                };
                _contextMenu.Items.Add(autoStartMenuItem);

                // Разделитель и Выход
                _contextMenu.Items.Add(new ToolStripSeparator());
                var exitMenuItem = new ToolStripMenuItem("Выход");
                exitMenuItem.Click += (s, e) => ExitRequested?.Invoke(this, EventArgs.Empty);
                _contextMenu.Items.Add(exitMenuItem);

                // Создаем иконку
                _notifyIcon = new NotifyIcon
                {
                    Icon = LoadIcon(),
                    Text = "БайТерра",
                    ContextMenuStrip = _contextMenu,
                    Visible = true
                };

                // Обработчики событий
                _notifyIcon.DoubleClick += (s, e) => TrayIconDoubleClicked?.Invoke(this, EventArgs.Empty);
                // A left click raises ShowRequested, the same event as the bold menu item; other
                // buttons are ignored here, and the right button opens the context menu through
                // ContextMenuStrip.
                _notifyIcon.MouseClick += NotifyIcon_MouseClick;
                _notifyIcon.BalloonTipClicked += (s, e) => BalloonTipClicked?.Invoke(this, EventArgs.Empty);

                _logger.LogInformation("🔔 Иконка в системном трее успешно инициализирована");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "🔔 Ошибка инициализации иконки в трее");
                // Rethrows after logging so the caller sees the failure; if the icon was not yet
                // assigned, _notifyIcon is still null and a later Initialize starts over.
                throw;
            }
        }

        /// <summary>
        /// Обработка одиночного клика мыши (для левого клика)
        /// </summary>
        private void NotifyIcon_MouseClick(object? sender, MouseEventArgs e)
        {
            // Левый клик (MouseButtons.Left)
            if (e.Button == MouseButtons.Left)
            {
                // При левом клике показываем окно
                ShowRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Показать иконку в трее
        /// </summary>
        public void Show()
        {
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = true;
                _logger.LogDebug("🔔 Иконка в трее показана");
            }
        }

        /// <summary>
        /// Скрыть иконку в трее
        /// </summary>
        public void Hide()
        {
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
                _logger.LogDebug("🔔 Иконка в трее скрыта");
            }
        }

        /// <summary>
        /// Показать всплывающее уведомление
        /// </summary>
        public void ShowBalloonTip(string title, string text, ToolTipIcon icon = ToolTipIcon.Info, int timeout = 3000)
        {
            // Skipped while the icon is hidden or not created, so a notification raised then is
            // dropped rather than queued.
            if (_notifyIcon != null && _notifyIcon.Visible)
            {
                _notifyIcon.ShowBalloonTip(timeout, title, text, icon);
                _logger.LogDebug("🔔 Показано уведомление: {Title} - {Text}", title, text);
            }
        }

        /// <summary>
        /// Проверить, включен ли автозапуск в реестре (ключ Run + значение AppName).
        /// </summary>
        public bool IsAutoStartEnabled()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(AutoStartRegistryKey, false);
                // A missing key, a missing value or a non-string value all read as null here and
                // mean disabled.
                var value = key?.GetValue(AppName) as string;
                if (string.IsNullOrWhiteSpace(value))
                    return false;

                var expected = BuildRunRegistryCommand(GetExecutablePath(), minimized: true);
                // Any non-empty value counts as enabled; a command that differs from the expected
                // one, such as another exe path or no --minimized suffix, is only logged.
                if (!value.Equals(expected, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogDebug(
                        "🔔 Автозапуск найден, но команда отличается от ожидаемой. Ожидалось: {Expected}. В реестре: {Actual}",
                        expected,
                        value);
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "🔔 Ошибка проверки автозапуска в реестре");
                // Errors, including an ArgumentException from BuildRunRegistryCommand, read as
                // disabled, so the menu item then starts unchecked.
                return false;
            }
        }

        /// <summary>
        /// Включить или отключить автозапуск в Run (HKCU).
        /// </summary>
        public void SetAutoStart(bool enable, bool minimized = true)
        {
            try
            {
                // Opens the Run key for writing under HKCU, creating it when absent.
                using var key = Registry.CurrentUser.CreateSubKey(AutoStartRegistryKey, true);
                if (key == null)
                {
                    _logger.LogError("🔔 Не удалось открыть/создать ключ реестра для автозапуска: HKCU\\{Key}", AutoStartRegistryKey);
                    return;
                }

                if (enable)
                {
                    var exePath = GetExecutablePath();
                    var command = BuildRunRegistryCommand(exePath, minimized);
                    // A missing exe only produces a warning; the value is still written.
                    if (!System.IO.File.Exists(exePath))
                    {
                        _logger.LogWarning(
                            "🔔 Автозапуск включается, но exe не найден по пути: {ExePath}. Команда: {Command}",
                            exePath,
                            command);
                    }
                    // For an exe at C:\App\BrameLor.exe with minimized true, the value named
                    // BrameLor becomes "C:\App\BrameLor.exe" --minimized.
                    key.SetValue(AppName, command);
                    _logger.LogInformation("🔔 Автозапуск включен: {Command}", command);
                }
                else
                {
                    // throwOnMissingValue false makes disabling do nothing when no value exists.
                    key.DeleteValue(AppName, throwOnMissingValue: false);
                    _logger.LogInformation("🔔 Автозапуск отключен");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so callers such as the menu handler and the
                // configuration sync cannot tell whether the write happened.
                _logger.LogError(ex, "🔔 Ошибка настройки автозапуска");
            }
        }

        /// <summary>
        /// Wraps the path in quotes so a path with spaces stays one argument when Windows runs the
        /// command; a path that already holds a quote is rejected, since it cannot be quoted this
        /// way.
        /// </summary>
        internal static string BuildRunRegistryCommand(string exePath, bool minimized)
        {
            if (exePath.Contains('"'))
                throw new ArgumentException("Путь к exe не должен содержать кавычки.", nameof(exePath));

            var suffix = minimized ? $" {MinimizedArgument}" : "";
            return $"\"{exePath}\"{suffix}";
        }

        private void TrySyncAutoStartFromConfiguration()
        {
            try
            {
                // Only an explicit true continues; false or a missing key returns early and leaves
                // any existing Run value in place, so configuration can turn autostart on but
                // never off.
                var autoStart = _configuration.GetValue(ConfigAutoStartOnLoginKey, false);
                if (!autoStart)
                {
                    _logger.LogDebug("🔔 Автозапуск из конфигурации выключен ({Key}=false)", ConfigAutoStartOnLoginKey);
                    return;
                }

                var startMinimized = _configuration.GetValue(ConfigAutoStartMinimizedKey, true);
                // The check only decides whether to log; SetAutoStart runs on every sync,
                // rewriting the value with the current exe path and the StartMinimizedOnLogin
                // flag.
                if (!IsAutoStartEnabled())
                {
                    _logger.LogInformation(
                        "🔔 Включаем автозапуск из конфигурации: {Key}=true",
                        ConfigAutoStartOnLoginKey);
                }

                SetAutoStart(true, startMinimized);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "🔔 Не удалось синхронизировать автозапуск из конфигурации");
            }
        }

        /// <summary>
        /// Загрузить иконку для трея
        /// </summary>
        private Icon LoadIcon()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // Takes the first embedded resource whose name ends in .ico, in the order the
                // assembly lists them, so with several icons that order decides.
                var resourceName = assembly.GetManifestResourceNames()
                    .FirstOrDefault(r => r.EndsWith(".ico", StringComparison.OrdinalIgnoreCase));

                if (resourceName != null)
                {
                    using var stream = assembly.GetManifestResourceStream(resourceName);
                    if (stream != null)
                    {
                        return new Icon(stream);
                    }
                }

                // Если ресурс не найден, пробуем загрузить из файла
                var directory = System.IO.Path.GetDirectoryName(assembly.Location);
                if (directory != null)
                {
                    // Second source: a bramelor.ico file in the executing assembly's directory.
                    var iconPath = System.IO.Path.Combine(directory, "bramelor.ico");

                    if (System.IO.File.Exists(iconPath))
                    {
                        return new Icon(iconPath);
                    }
                }

                // Если и это не сработало, используем стандартную иконку
                _logger.LogWarning("🔔 Иконка приложения не найдена, используем системную иконку");
                // Every failure path, including the catch below, ends in the system icon, so a
                // missing or unreadable icon does not stop Initialize.
                return SystemIcons.Application;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "🔔 Ошибка загрузки иконки, используем системную");
                return SystemIcons.Application;
            }
        }

        /// <summary>
        /// Полный путь к исполняемому файлу (для HKCU Run).
        /// </summary>
        private static string GetExecutablePath()
        {
            // ProcessPath gives the launched executable; the assembly location is only a fallback
            // when it is null or empty, and for a framework-dependent app it can point to a .dll
            // instead.
            var process = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(process))
                return process;

            return System.Reflection.Assembly.GetExecutingAssembly().Location;
        }

        public void Dispose()
        {
            // Second and later calls return here.
            if (_isDisposed)
                return;

            _logger.LogDebug("🔔 Освобождение ресурсов TrayIconService");

            if (_notifyIcon != null)
            {
                // Hidden first so the icon leaves the notification area before its handle is
                // released.
                _notifyIcon.Visible = false;
                _notifyIcon.Icon?.Dispose();
                _notifyIcon.Icon = null;
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }

            if (_contextMenu != null)
            {
                _contextMenu.Dispose();
                _contextMenu = null;
            }

            _isDisposed = true;
        }
    }
}
