namespace BrameLor.Application.Admin.Common;

/// <summary>
/// One page of a list with the total count; Page starts at 1.
/// </summary>
public record PagedResult<T>(List<T> Items, int TotalCount, int Page, int PageSize);
