/*
 * Request naming a task and a user group to assign to it, with both ids required when the record
 * is created.
 */
using FluentValidation;
using MediatR;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using BrameLor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Admin.Commands;

public record AssignGroupToTaskCommand : IRequest
{
    public required Guid TaskId { get; init; }
    public required Guid GroupId { get; init; }
}
