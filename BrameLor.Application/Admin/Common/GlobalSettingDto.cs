/*
 * Record pairing a setting's key and value with an optional description and update time.
 */
using System;

namespace BrameLor.Application.Admin.Common;

public record GlobalSettingDto(
    string Key,
    string Value,
    string? Description,
    DateTime UpdatedAt
);
