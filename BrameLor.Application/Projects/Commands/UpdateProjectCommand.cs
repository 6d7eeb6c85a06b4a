using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Projects.Commands;

/// <summary>
/// Обновить проект.
/// </summary>
public record UpdateProjectCommand(Guid Id, string? Name, string? Description) : IRequest;
