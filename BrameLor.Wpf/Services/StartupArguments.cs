using System;

namespace BrameLor.Wpf.Services
{
    /// <summary>Аргументы запуска, передаваемые ОС (например, запись в реестре автозапуска).</summary>
    public static class StartupArguments
    {
        /// <summary>Стартовать в трей без показа главного окна.</summary>
        public const string Minimized = "--minimized";

        /// <summary>Псевдоним того же поведения, что <see cref="Minimized"/>.</summary>
        public const string Tray = "--tray";

        /// <summary>
        /// Compares whole arguments, case-insensitively, so "--Minimized" matches and
        /// "--minimized=1" does not.
        /// </summary>
        public static bool HasArgument(string argument)
        {
            // The first element is the program path, so it is also compared.
            foreach (var arg in Environment.GetCommandLineArgs())
            {
                if (arg.Equals(argument, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the command line again on every access.
        /// </summary>
        public static bool IsMinimized => HasArgument(Minimized) || HasArgument(Tray);
    }
}
