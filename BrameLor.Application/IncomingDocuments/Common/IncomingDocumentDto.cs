/*
 * Immutable record carrying an incoming document's id, registration number, optional task id and
 * registration time.
 */
using BrameLor.Domain.Entities;
using BrameLor.Application.IncomingDocuments.Common;

namespace BrameLor.Application.IncomingDocuments.Common;

public record IncomingDocumentDto
{
    public long Id { get; init; }
    public required string RegistrationNumber { get; init; }
    public Guid? TaskId { get; init; }
    public DateTime RegisteredAt { get; init; }
}
