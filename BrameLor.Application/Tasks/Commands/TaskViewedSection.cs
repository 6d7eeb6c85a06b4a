using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.Extensions.Caching.Memory;

namespace BrameLor.Application.Tasks.Commands;

/// <summary>
/// Раздел карточки задачи, отмечаемый как просмотренный.
/// </summary>
public enum TaskViewedSection
{
    /// <summary>
    /// Numbering starts at 1, so default(TaskViewedSection), which is 0, is not a named section.
    /// </summary>
    Comments = 1,
    Files = 2,
}
