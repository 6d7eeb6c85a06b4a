/*
 * Defines a request that carries a project name, description and manager id and expects a Guid in
 * reply.
 */
using System;

namespace BrameLor.Application.Projects.Commands;

using System;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using Microsoft.Extensions.Logging;

public record CreateProjectCommand(string Name, string Description, long ManagerId) : IRequest<Guid>;
