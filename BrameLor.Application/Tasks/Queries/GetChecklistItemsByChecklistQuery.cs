/*
 * Query asking for every item of one checklist, answered as a read-only collection of
 * ChecklistItemDto.
 */
using BrameLor.Domain.Entities;
using BrameLor.Application.Tasks.Common;

using MediatR;
using Microsoft.EntityFrameworkCore;


namespace BrameLor.Application.Tasks.Queries;

public record GetChecklistItemsByChecklistQuery(Guid ChecklistId) : IRequest<IReadOnlyCollection<ChecklistItemDto>>;
