/*
 * Authenticates a username and password, yielding an AdUser or null.
 */
using BrameLor.Application.Common.Models;

namespace BrameLor.Application.Common.Interfaces;

public interface IAdAuthenticationService
{
    Task<AdUser?> AuthenticateAsync(string username, string password);
}
