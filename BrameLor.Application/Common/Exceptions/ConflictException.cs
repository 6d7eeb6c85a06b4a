/*
 * Exception for conflicts, offering the empty, message, and message-with-inner-exception
 * constructors, each passed to Exception.
 */
namespace BrameLor.Application.Common.Exceptions;

public class ConflictException : Exception
{
    public ConflictException()
    {
    }

    public ConflictException(string message) : base(message)
    {
    }

    public ConflictException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
