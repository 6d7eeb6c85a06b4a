using BrameLor.Application.TimeTracking.Common;

namespace BrameLor.Wpf.Models.TimeTracking;

/// <summary>
/// One tracked interval queued for the bulk time-log submission, in the server's entry shape.
/// </summary>
public class TimeLogEntrySubmission : TimeLogEntrySubmissionDto
{
}
