using MediatR;
using System.Collections.Generic;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Models;
using BrameLor.Application.Tasks.Common;
using BrameLor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Tasks.Queries;

/// <summary>
/// Запрос на получение задач пользователя
/// </summary>
public class GetTasksForUserQuery : IRequest<IEnumerable<TaskDto>> { }
