/*
 * Signals that the caller lacks rights for an operation; the message comes from a default, the
 * given text, or the resource and action names.
 */
namespace BrameLor.Application.Common.Exceptions;

public class ForbiddenAccessException : Exception
{
    public ForbiddenAccessException() : base("Доступ запрещен") { }
    public ForbiddenAccessException(string message) : base(message) { }
    public ForbiddenAccessException(string message, Exception innerException) : base(message, innerException) { }

    public ForbiddenAccessException(string resourceName, string action)
        : base($"Недостаточно прав для выполнения операции \"{action}\" над ресурсом \"{resourceName}\"") { }
}
