/*
 * Request carrying labelled training records and an optional client id. The handler returns how
 * many records were newly stored.
 */
namespace BrameLor.Application.Ml.Commands.SubmitTrainingBatch;

using BrameLor.Application.Ml.Common;
using MediatR;

public record SubmitTrainingBatchCommand : IRequest<int>
{
    public required TrainingRecordDto[] Records { get; init; }
    public string? SourceClientId { get; init; }
}
