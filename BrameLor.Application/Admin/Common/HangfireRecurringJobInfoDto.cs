/*
 * Describes a recurring Hangfire job's cron schedule, run times, last state and any error.
 */
using System;

namespace BrameLor.Application.Admin.Common;

public record HangfireRecurringJobInfoDto(
    string Id,
    string Cron,
    DateTime? LastExecution,
    DateTime? NextExecution,
    string? LastJobState,
    string? Error
);
