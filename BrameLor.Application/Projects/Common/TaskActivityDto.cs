/*
 * Pairs one date with a count of activities.
 */
using System;

namespace BrameLor.Application.Projects.Common;

public record TaskActivityDto(
    DateTime Date,
    int ActivityCount);
