/*
 * Holds validation failures grouped by property name, with a fixed general message and an empty
 * Errors map by default.
 */
using FluentValidation.Results;

namespace BrameLor.Application.Common.Exceptions;

/// <summary>
/// Исключение, выбрасываемое при ошибках валидации запросов.
/// </summary>
public class ValidationException : Exception
{
    public ValidationException()
        : base("Произошла одна или несколько ошибок валидации.")
    {
        Errors = new Dictionary<string, string[]>();
    }

    public ValidationException(IEnumerable<ValidationFailure> failures)
        : this()
    {
        // Chains to the default constructor for the message, then replaces Errors: two failures on
        // Title become one Title entry holding both messages.
        Errors = failures
            .GroupBy(e => e.PropertyName, e => e.ErrorMessage)
            .ToDictionary(failureGroup => failureGroup.Key, failureGroup => failureGroup.ToArray());
    }

    public IDictionary<string, string[]> Errors { get; }
}
