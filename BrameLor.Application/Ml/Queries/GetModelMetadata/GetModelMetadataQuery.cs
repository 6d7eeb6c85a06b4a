/*
 * Parameterless MediatR request answered with the active model's metadata, or null.
 */
using MediatR;

namespace BrameLor.Application.Ml.Queries.GetModelMetadata;

public record GetModelMetadataQuery : IRequest<Common.ModelMetadataDto?>;
