/*
 * Defines a MediatR request carrying one project id; sending it through the mediator yields a
 * ProjectSummaryDto for that project.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Security;
using BrameLor.Application.Projects.Common;
using BrameLor.Domain.Entities;
using DomainTaskStatus = BrameLor.Domain.Entities.TaskStatus;
using Microsoft.EntityFrameworkCore;
using MediatR;

namespace BrameLor.Application.Projects.Queries;

public record GetProjectSummaryQuery(Guid ProjectId) : IRequest<ProjectSummaryDto>;
