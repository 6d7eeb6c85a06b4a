using BrameLor.WebApi.Services;
using Microsoft.AspNetCore.SignalR;

namespace BrameLor.WebApi.Hubs;

/// <summary>A hub connection belongs to the user named by its token's <c>sub</c> claim.</summary>
public class SubjectUserIdProvider : IUserIdProvider
{
    public string? GetUserId(HubConnectionContext connection) => connection.User?.FindFirst(JwtClaims.Subject)?.Value;
}
