namespace BrameLor.Application.TimeTracking.Common
{
    public class TimeLogEntryDto
    {
        public Guid Id { get; set; }
        public long UserId { get; set; }
        public string UserName { get; set; } = string.Empty;
        public Guid? TaskId { get; set; }
        public string? TaskTitle { get; set; }
        public string? TaskReadableId { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        /// <summary>
        /// Truncates toward zero, so a 90-second interval gives 1 and anything under a minute gives
        /// 0; an EndTime before StartTime gives a negative value.
        /// </summary>
        public int DurationMinutes => (int)(EndTime - StartTime).TotalMinutes;
        public int ActivityLevel { get; set; } // 0-100
        public string? ActiveWindowTitle { get; set; }

        /// <summary>
        /// Имя файла, из которого была загружена запись.
        /// </summary>
        public string? SourceFileName { get; set; }

        /// <summary>
        /// Как запись получила назначенную задачу.
        /// </summary>
        public string? AssignmentMethod { get; set; }

        /// <summary>
        /// Человекочитаемое обоснование назначения задачи.
        /// </summary>
        public string? AssignmentReason { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so callers can enumerate it without a null
        /// check.
        /// </summary>
        public List<ScreenshotDto> Screenshots { get; set; } = new();

        /// <summary>
        /// ID проекта, к которому зачтено время.
        /// </summary>
        public Guid? ProjectId { get; set; }

        /// <summary>
        /// Удобочитаемое название проекта из справочника.
        /// </summary>
        public string? ProjectName { get; set; }

        /// <summary>
        /// Процент рабочего окна, который клиент фактически атрибутировал задаче.
        /// 100 = вся длительность, 50 = половина.
        /// </summary>
        public int CreditedPercent { get; set; } = 100;

        /// <summary>
        /// <c>true</c> — запись была зачтена проекту.
        /// </summary>
        public bool IsCreditedToProject { get; set; }
    }

    /// <summary>
    /// Aggregate shape for a report: totals and averages over Entries plus a per-task breakdown
    /// keyed by task Id.
    /// </summary>
    public class TimeReportDto
    {
        public double TotalHours { get; set; }
        public double AverageActivityLevel { get; set; }
        public List<TimeLogEntryDto> Entries { get; set; } = new();
        /// <summary>
        /// Keyed by TaskId, so entries without a task have no slot here and only appear in Entries.
        /// </summary>
        public Dictionary<Guid, TaskTimeInfo> TimeByTask { get; set; } = new();
    }

    /// <summary>
    /// Per-task totals for one report; EntriesCount is the number of log entries that fed
    /// TotalHours and AverageActivityLevel.
    /// </summary>
    public class TaskTimeInfo
    {
        public Guid TaskId { get; set; }
        public string TaskTitle { get; set; } = string.Empty;
        public string TaskReadableId { get; set; } = string.Empty;
        public double TotalHours { get; set; }
        public double AverageActivityLevel { get; set; }
        public int EntriesCount { get; set; }
    }
}
