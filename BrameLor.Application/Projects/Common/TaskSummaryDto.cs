/*
 * Carries task counts: upcoming, in progress, completed and total.
 */
namespace BrameLor.Application.Projects.Common;

public record TaskSummaryDto(
    int Upcoming,
    int InProgress,
    int Completed,
    int Total);
