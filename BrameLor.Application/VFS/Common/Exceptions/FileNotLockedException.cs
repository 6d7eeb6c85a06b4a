namespace BrameLor.Application.VFS.Common.Exceptions;

/// <summary>
/// Файл не заблокирован
/// </summary>
public class FileNotLockedException : Exception
{
    public FileNotLockedException(string message) : base(message) { }
}
