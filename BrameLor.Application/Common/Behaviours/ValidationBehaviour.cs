/*
 * Runs every FluentValidation validator registered for a MediatR request before its handler, and
 * stops the pipeline with the application's ValidationException when any validator reports a
 * failure.
 */
using BrameLor.Application.Common.Exceptions;
using FluentValidation;
using MediatR;

namespace BrameLor.Application.Common.Behaviours;

/// <summary>
/// Pipeline behaviour для автоматической валидации всех запросов MediatR.
/// </summary>
public class ValidationBehaviour<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
{
    private readonly IEnumerable<IValidator<TRequest>> _validators;

    public ValidationBehaviour(IEnumerable<IValidator<TRequest>> validators)
    {
        _validators = validators;
    }

    public async Task<TResponse> Handle(
        TRequest request,
        RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        // With no validators registered for this request type, the request goes straight to the
        // next step.
        if (_validators.Any())
        {
            var context = new ValidationContext<TRequest>(request);

            // Validators run concurrently over one shared context. Their errors are combined, so
            // the exception reports failures from every validator, not just the first.
            var validationResults = await Task.WhenAll(
                _validators.Select(v => v.ValidateAsync(context, cancellationToken)));

            var failures = validationResults
                .SelectMany(r => r.Errors)
                .Where(f => f != null)
                .ToList();

            if (failures.Count != 0)
                throw new Exceptions.ValidationException(failures);
        }

        // Reached only when validation produced no failures or no validators exist.
        return await next();
    }
}
