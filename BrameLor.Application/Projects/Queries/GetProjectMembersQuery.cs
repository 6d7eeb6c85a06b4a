/*
 * Declares the request for a project's members as a read-only collection.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Projects.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Projects.Queries;

public record GetProjectMembersQuery(Guid ProjectId) : IRequest<IReadOnlyCollection<ProjectMemberDto>>;
