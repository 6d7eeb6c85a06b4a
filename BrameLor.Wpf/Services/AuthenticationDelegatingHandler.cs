/*
 * Stamps every outgoing request with client identity headers and decides whether a bearer token
 * goes with it. Requests to paths outside the anonymous list get a local 401 without touching the
 * network when there is no access token or the session gate is closed; otherwise they get the
 * token. A server 401 on such a request closes the gate, so later protected calls fail locally
 * while it stays closed.
 */
using System.Net;
using System.Net.Http.Headers;

namespace BrameLor.Wpf.Services;

public class AuthenticationDelegatingHandler : DelegatingHandler
{
    private readonly ITokenService _tokenService;
    private readonly IClientIdentityService _clientIdentityService;
    private readonly ISessionGate _sessionGate;

    public AuthenticationDelegatingHandler(
        ITokenService tokenService,
        IClientIdentityService clientIdentityService,
        ISessionGate sessionGate)
    {
        _tokenService = tokenService;
        _clientIdentityService = clientIdentityService;
        _sessionGate = sessionGate;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // Identity headers are added to every request, anonymous ones included.
        TryAddClientIdentityHeaders(request);

        // A request with no URI yields an empty path, which IsAnonymousPath treats as protected.
        var path = request.RequestUri?.AbsolutePath ?? string.Empty;
        var isAnonymous = IsAnonymousPath(path);

        var accessToken = _tokenService.GetAccessToken();

        if (!isAnonymous)
        {
            if (string.IsNullOrEmpty(accessToken))
                return CreateLocalUnauthorized();

            if (!_sessionGate.IsOpen)
                return CreateLocalUnauthorized();

            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
        else if (!string.IsNullOrEmpty(accessToken))
        {
            // On anonymous paths the token is optional: it is sent when present, and its absence
            // never blocks the request.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        // Only protected paths close the gate on 401, so a rejected call to an anonymous auth
        // endpoint leaves the session alone.
        if (!isAnonymous && response.StatusCode == HttpStatusCode.Unauthorized)
        {
            _sessionGate.TryClose();
        }

        return response;
    }

    public static bool IsAnonymousPath(string absolutePath)
    {
        // Matching ignores case and leading slashes, so "/API/Health/Live" becomes
        // "api/health/live" and is anonymous. "api/updates" is a bare prefix, so "api/updates-x"
        // matches too. Everything under "api/auth/" is anonymous except paths starting with
        // "api/auth/me".
        var p = absolutePath.TrimStart('/').ToLowerInvariant();

        if (p.Equals("api/health", StringComparison.Ordinal) ||
            p.StartsWith("api/health/", StringComparison.Ordinal))
            return true;

        if (p.StartsWith("api/updates", StringComparison.Ordinal))
            return true;

        if (p.Equals("api/push/vapid-public-key", StringComparison.Ordinal) ||
            p.StartsWith("api/push/vapid-public-key/", StringComparison.Ordinal))
            return true;

        if (p.StartsWith("api/auth/", StringComparison.Ordinal) &&
            !p.StartsWith("api/auth/me", StringComparison.Ordinal))
            return true;

        return false;
    }

    /// <summary>
    /// The request never reaches the network; the reason phrase is the only sign that this 401 was
    /// produced locally.
    /// </summary>
    private static HttpResponseMessage CreateLocalUnauthorized() =>
        new(HttpStatusCode.Unauthorized)
        {
            ReasonPhrase = "Session closed or token missing (local fail-fast)"
        };

    private void TryAddClientIdentityHeaders(HttpRequestMessage request)
    {
        // Any exception from the identity service is swallowed, so the request goes out with
        // whatever headers were added before it.
        try
        {
            var instanceId = _clientIdentityService.GetClientInstanceId();
            // Remove before Add keeps a single value per header even if the same request message
            // passes through twice.
            request.Headers.Remove("X-Client-Instance-Id");
            request.Headers.Add("X-Client-Instance-Id", instanceId.ToString());

            var hostname = _clientIdentityService.GetHostname();
            if (!string.IsNullOrWhiteSpace(hostname))
            {
                request.Headers.Remove("X-Machine-Hostname");
                request.Headers.Add("X-Machine-Hostname", hostname);
            }

            var machineId = _clientIdentityService.TryGetMachineId();
            if (!string.IsNullOrWhiteSpace(machineId))
            {
                request.Headers.Remove("X-Machine-Id");
                request.Headers.Add("X-Machine-Id", machineId);
            }

            var clientVersion = _clientIdentityService.GetClientVersion();
            if (!string.IsNullOrWhiteSpace(clientVersion))
            {
                request.Headers.Remove("X-Client-Version");
                request.Headers.Add("X-Client-Version", clientVersion);
            }
        }
        catch
        {
            // не ломаем запросы
        }
    }
}
