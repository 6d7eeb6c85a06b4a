using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrameLor.Application.Admin.Common;

/// <summary>
/// DTO to register a user from Active Directory.
/// </summary>
public class RegisterAdUserDto
{
    /// <summary>
    /// AdGuid, FullName and Email are required, so an object initializer must set them.
    /// </summary>
    public required Guid AdGuid { get; set; }
    public required string FullName { get; set; }
    public required string Email { get; set; }
    /// <summary>
    /// Starts empty, so no roles are assigned unless ids are supplied.
    /// </summary>
    public List<int> RoleIds { get; set; } = new();
    /// <summary>
    /// Defaults to true when omitted.
    /// </summary>
    public bool ActivateImmediately { get; set; } = true;
}
