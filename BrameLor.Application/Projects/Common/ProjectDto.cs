using System;

namespace BrameLor.Application.Projects.Common;

/// <summary>
/// DTO проекта.
/// </summary>
public record ProjectDto
{
    /// <summary>
    /// Идентификатор проекта.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Наименование проекта.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Описание проекта.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// Дата создания проекта.
    /// </summary>
    public DateTime CreatedAt { get; init; }

    /// <summary>
    /// Дата завершения проекта. Может быть NULL для проектов без фиксированной даты окончания.
    /// </summary>
    public DateTime? EndDate { get; init; }

    /// <summary>
    /// Признак архивации проекта.
    /// </summary>
    public bool IsArchived { get; init; }

    /// <summary>
    /// Идентификатор руководителя проекта.
    /// </summary>
    public long? ManagerId { get; init; }
}
