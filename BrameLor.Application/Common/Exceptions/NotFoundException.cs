/*
 * Business exception for a missing entity. The name-and-key constructor formats both into the
 * message, e.g. name Task and key 42 give "Сущность \"Task\" (42) не найдена."
 */
namespace BrameLor.Application.Common.Exceptions;

/// <summary>
/// Бизнес-исключение "Объект не найден".
/// </summary>
public class NotFoundException : Exception
{
    public NotFoundException()
        : base() { }

    public NotFoundException(string message)
        : base(message) { }

    public NotFoundException(string message, Exception innerException)
        : base(message, innerException) { }

    public NotFoundException(string name, object key)
        : base($"Сущность \"{name}\" ({key}) не найдена.") { }
}
