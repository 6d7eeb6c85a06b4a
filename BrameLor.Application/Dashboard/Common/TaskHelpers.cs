/*
 * Immutable records that carry dashboard data: task statistics, counts per status, timeline
 * events, team members and widget layout. Each record declares an explicit constructor that copies
 * its arguments into init-only properties of the same names. It holds no logic or validation.
 * Because the constructors take parameters, none of these records has a parameterless constructor,
 * so an object initializer alone does not compile. Because they are not positional records, no
 * Deconstruct method is generated. Instances can still be copied with changes through `with`
 * expressions.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BrameLor.Domain.Entities;

namespace BrameLor.Application.Dashboard.Common
{
    /// <summary>
    ///     DTO статистики задач
    /// </summary>
    public record TasksStatisticsDto
    {
        /// <summary>
        /// The list reference is stored as passed, not copied, so later changes to the caller's
        /// list show through. Record equality compares DailyTaskCounts by reference, so two DTOs
        /// with equal counts held in different lists are not equal.
        /// </summary>
        public TasksStatisticsDto(int TotalTasks, int OnGoingTasks, int UnfinishedTasks, List<int> DailyTaskCounts)
        {
            this.TotalTasks = TotalTasks;
            this.OnGoingTasks = OnGoingTasks;
            this.UnfinishedTasks = UnfinishedTasks;
            this.DailyTaskCounts = DailyTaskCounts;
        }

        public int TotalTasks { get; init; }

        public int OnGoingTasks { get; init; }

        public int UnfinishedTasks { get; init; }

        /// <summary>
        ///     Количество задач по дням.
        /// </summary>
        public List<int> DailyTaskCounts { get; init; }
    }

    /// <summary>
    ///     DTO сводки задач по статусам
    /// </summary>
    public record TasksSummaryDto
    {
        /// <summary>
        /// Three plain counters stored as given, with no check that they are non-negative or add up
        /// to any total.
        /// </summary>
        public TasksSummaryDto(int ToDo, int InProgress, int Review)
        {
            this.ToDo = ToDo;
            this.InProgress = InProgress;
            this.Review = Review;
        }

        public int ToDo { get; init; }

        public int InProgress { get; init; }

        public int Review { get; init; }
    }

    /// <summary>
    ///     DTO для события на временной линии
    /// </summary>
    public record TimelineEventDto
    {
        /// <summary>
        /// Timestamp is stored unchanged, keeping whatever DateTimeKind the caller supplied.
        /// </summary>
        public TimelineEventDto(DateTime Timestamp, string EventType, string Description)
        {
            this.Timestamp = Timestamp;
            this.EventType = EventType;
            this.Description = Description;
        }

        public DateTime Timestamp { get; init; }

        public string EventType { get; init; }

        public string Description { get; init; }
    }

    /// <summary>
    ///     DTO для участника команды
    /// </summary>
    public record TeamMemberDto
    {
        public TeamMemberDto(long UserId, string FullName, string Role)
        {
            this.UserId = UserId;
            this.FullName = FullName;
            this.Role = Role;
        }

        public long UserId { get; init; }

        public string FullName { get; init; }

        public string Role { get; init; }
    }

    /// <summary>
    ///     DTO для виджета дашборда
    /// </summary>
    public record WidgetDto
    {
        /// <summary>
        /// Row, Column, RowSpan and ColumnSpan are stored without range checks, so zero or negative
        /// values are accepted as is.
        /// </summary>
        public WidgetDto(string Id, string Type, string Title, int Row, int Column, int RowSpan, int ColumnSpan)
        {
            this.Id = Id;
            this.Type = Type;
            this.Title = Title;
            this.Row = Row;
            this.Column = Column;
            this.RowSpan = RowSpan;
            this.ColumnSpan = ColumnSpan;
        }

        public string Id { get; init; }

        public string Type { get; init; }

        public string Title { get; init; }

        public int Row { get; init; }

        public int Column { get; init; }

        public int RowSpan { get; init; }

        public int ColumnSpan { get; init; }
    }
}
