/*
 * Parameterless MediatR request answered with the number of stored training records.
 */
using MediatR;

namespace BrameLor.Application.Ml.Queries.GetTrainingDataCount;

public record GetTrainingDataCountQuery : IRequest<int>;
