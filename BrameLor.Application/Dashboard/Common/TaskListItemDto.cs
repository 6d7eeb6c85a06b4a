/*
 * Compact task row for dashboard lists: identifier, title, status and assignee name.
 */
using System;

namespace BrameLor.Application.Dashboard.Common
{
    public record TaskListItemDto(
        Guid Id,
        string Title,
        string StatusName,
        string AssigneeName);
}
