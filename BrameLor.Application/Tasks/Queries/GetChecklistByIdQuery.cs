/*
 * Declares a MediatR request that asks for one checklist by its Guid and expects a ChecklistDto
 * back.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Tasks.Queries
{
    public record GetChecklistByIdQuery(Guid Id) : IRequest<ChecklistDto>;
}
