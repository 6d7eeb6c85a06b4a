namespace BrameLor.Application.Common.Interfaces;

/// <summary>
/// Interface for getting current authenticated user information.
/// Typically implemented in API layer using IHttpContextAccessor.
/// </summary>
public interface ICurrentUserService
{
    /// <summary>
    /// Gets the current authenticated user ID from JWT token.
    /// </summary>
    long? UserId { get; }
    
    /// <summary>
    /// Gets the current authenticated user name from JWT token.
    /// </summary>
    string? UserName { get; }
    
    /// <summary>
    /// Gets the current authenticated user roles from JWT token.
    /// </summary>
    IReadOnlyList<string> UserRoles { get; }
    
    /// <summary>
    /// Gets the current authenticated user email from JWT token.
    /// </summary>
    string? UserEmail { get; }
    
    /// <summary>
    /// Gets the current authenticated user full name (first + last) from JWT token or database.
    /// </summary>
    string? FullName { get; }
}
