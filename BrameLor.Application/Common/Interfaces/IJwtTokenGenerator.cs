/*
 * Turns a User entity into an AuthenticationResult through one method.
 */
using BrameLor.Application.Authentication.Common;
using BrameLor.Domain.Entities;

namespace BrameLor.Application.Common.Interfaces;

public interface IJwtTokenGenerator
{
    AuthenticationResult GenerateTokens(User user);
}
