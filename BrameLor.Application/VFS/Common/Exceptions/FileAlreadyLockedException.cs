namespace BrameLor.Application.VFS.Common.Exceptions;

/// <summary>
/// Файл уже заблокирован другим пользователем
/// </summary>
public class FileAlreadyLockedException : Exception
{
    public FileAlreadyLockedException(string message) : base(message) { }
}
