/*
 * Immutable record holding a project's id, name, optional description and creation time.
 */
namespace BrameLor.Wpf.Services;

public sealed record ProjectSnapshot(
    Guid Id,
    string Name,
    string? Description,
    DateTime CreatedAt);
