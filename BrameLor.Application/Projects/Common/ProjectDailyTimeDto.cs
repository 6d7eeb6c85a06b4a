/*
 * Pairs one date with a number of hours, held as a double so fractions are possible.
 */
using System;

namespace BrameLor.Application.Projects.Common;

public record ProjectDailyTimeDto(
    DateTime Date,
    double Hours);
