using MediatR;

using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Tasks.Common;

using BrameLor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Tasks.Commands;

// Команда на удаление
public record DeleteChecklistItemCommand(Guid ChecklistId, Guid ItemId) : IRequest;
