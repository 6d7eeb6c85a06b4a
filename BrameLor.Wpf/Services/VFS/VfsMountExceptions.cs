using Microsoft.Win32;

namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Ошибка: WinFSP не установлен (нет winfsp-x64.dll).
/// </summary>
internal sealed class WinFspNotInstalledException : InvalidOperationException
{
    internal WinFspNotInstalledException()
        : base("WinFSP не установлен. Для диска проекта нужен драйвер WinFSP.")
    {
    }

    internal WinFspNotInstalledException(Exception inner)
        : base("WinFSP не установлен. Для диска проекта нужен драйвер WinFSP.", inner)
    {
    }
}

/// <summary>
/// Ошибка: выбранная буква диска проекта уже занята в системе.
/// </summary>
internal sealed class VfsMountPointBusyException : InvalidOperationException
{
    /// <summary>
    /// This holds the formatted label, not the raw mount point passed to the constructor.
    /// </summary>
    internal string MountPoint { get; }

    /// <summary>
    /// The same formatting is used for the message and the property, so both show one label.
    /// </summary>
    internal VfsMountPointBusyException(string mountPoint)
        : base($"Диск {WinFspPresenceDetector.FormatDriveLetterForUi(mountPoint, "диск")} уже используется.")
    {
        MountPoint = WinFspPresenceDetector.FormatDriveLetterForUi(mountPoint, "диск");
    }
}
