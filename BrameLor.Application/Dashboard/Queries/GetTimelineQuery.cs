/*
 * Declares a timeline request for one project, with Count defaulting to 20.
 */
using MediatR;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Dashboard.Common;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Dashboard.Queries;

public record GetTimelineQuery(Guid ProjectId, int Count = 20) : IRequest<List<TimelineEventDto>>;
