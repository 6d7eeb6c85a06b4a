using BrameLor.Application.Tasks.Common;
using MediatR;

namespace BrameLor.Application.Tasks.Queries;

public record GetChecklistByIdQuery(Guid Id) : IRequest<ChecklistDto>;
