using System.Security.Authentication;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.VFS.Common.Exceptions;
using Microsoft.AspNetCore.Diagnostics;

namespace BrameLor.WebApi;

/// <summary>
/// Turns the Application's exceptions into status codes and one JSON body,
/// {error, title, errorCode, errors}, which the client reads.
/// </summary>
public class ApiExceptionHandler : IExceptionHandler
{
    private readonly ILogger<ApiExceptionHandler> _logger;

    public ApiExceptionHandler(ILogger<ApiExceptionHandler> logger) => _logger = logger;

    /// <summary>
    /// Always returns true, so this handler ends handling for every exception it sees.
    /// </summary>
    public async ValueTask<bool> TryHandleAsync(HttpContext httpContext, Exception exception, CancellationToken cancellationToken)
    {
        // The Application also refuses with these plain exceptions (a protected role, a duplicate
        // name); the same types thrown by a library stay server faults.
        var fromApplication = exception.TargetSite?.DeclaringType?.Assembly == typeof(ValidationException).Assembly;
        // A null TargetSite counts as not from the Application. Arms are tried in order, so a type
        // must come before any base type it derives from. A cancellation gets 499 only when the
        // client aborted; otherwise it falls to 500.
        var (status, code) = exception switch
        {
            ValidationException => (StatusCodes.Status400BadRequest, "VALIDATION"),
            NotFoundException => (StatusCodes.Status404NotFound, "NOT_FOUND"),
            ForbiddenAccessException => (StatusCodes.Status403Forbidden, "FORBIDDEN"),
            UnauthorizedAccessException or AuthenticationException => (StatusCodes.Status401Unauthorized, "UNAUTHORIZED"),
            ConflictException or FileAlreadyLockedException => (StatusCodes.Status409Conflict, "CONFLICT"),
            FileNotLockedException => (StatusCodes.Status400BadRequest, "NOT_LOCKED"),
            LicenseException license => (license.HttpStatusCode, license.Code),
            FileExtensionNotAllowedException => (StatusCodes.Status400BadRequest, "EXTENSION_NOT_ALLOWED"),
            DemoStorageQuotaExceededException => (StatusCodes.Status507InsufficientStorage, "STORAGE_QUOTA"),
            OneCIntegrationException onec => (onec.IsConfigurationError ? StatusCodes.Status503ServiceUnavailable : StatusCodes.Status502BadGateway, "ONEC"),
            BadHttpRequestException bad => (bad.StatusCode, "BAD_REQUEST"),
            KeyNotFoundException when fromApplication => (StatusCodes.Status404NotFound, "NOT_FOUND"),
            InvalidOperationException when fromApplication => (StatusCodes.Status400BadRequest, "INVALID_OPERATION"),
            ArgumentException when fromApplication => (StatusCodes.Status400BadRequest, "INVALID_ARGUMENT"),
            OperationCanceledException when httpContext.RequestAborted.IsCancellationRequested => (499, "CANCELLED"),
            _ => (StatusCodes.Status500InternalServerError, "SERVER_ERROR")
        };

        // Only codes of 500 and above are logged, which includes 502, 503 and 507; 4xx refusals
        // are not logged.
        if (status >= 500)
            _logger.LogError(exception, "Необработанная ошибка {Method} {Path}", httpContext.Request.Method, httpContext.Request.Path);

        // Only exactly 500 hides the text; a 502, 503 or 507 still sends exception.Message to the
        // client.
        var message = status == StatusCodes.Status500InternalServerError ? "Внутренняя ошибка сервера." : exception.Message;
        httpContext.Response.StatusCode = status;
        // error and title carry the same text; errors is null except for ValidationException.
        await httpContext.Response.WriteAsJsonAsync(new
        {
            error = message,
            title = message,
            errorCode = code,
            errors = (exception as ValidationException)?.Errors
        }, cancellationToken);
        return true;
    }
}
