/*
 * Signs the desktop client in to the server API and keeps the Authorization header of the injected
 * HttpClient in step with the token held by the token service. The constructor first adds identity
 * headers (instance id, hostname, machine id, version) to the client's default headers, so every
 * later request carries them. LoginAsync posts credentials, while ValidateTokenAsync checks a
 * stored token against api/auth/me. When no token is stored, ValidateTokenAsync tries Windows SSO
 * instead. When the network fails, it falls back to verifying a signed offline ticket against a
 * public key kept in secure storage. After each successful online sign-in, that key is refreshed
 * through TryUpdateOfflineTicketPublicKeyAsync, and the offline path can only read a key saved
 * earlier.
 */
using BrameLor.Application.Authentication.Common;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using Serilog;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Text;
using System.Linq;
using System.Net;
using Microsoft.Extensions.Configuration;

namespace BrameLor.Wpf.Services;

public class AuthService : IAuthService
{
    /// <summary>
    /// Headers added here go into this client's DefaultRequestHeaders, so they ride on every later
    /// request sent through this instance; TryLoginSsoAsync copies all of them except
    /// Authorization.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ITokenService _tokenService;
    private readonly ISecureStorageService _secureStorageService;
    private readonly IMachineIdentifier _machineIdentifier;
    private readonly IClientIdentityService _clientIdentityService;
    private readonly JsonSerializerOptions _jsonSerializerOptions;
    private readonly Uri _ssoBaseAddress;
    /// <summary>
    /// TryUpdateOfflineTicketPublicKeyAsync writes the PEM under this key, and the network-failure
    /// branch of ValidateTokenAsync reads it back.
    /// </summary>
    private const string OfflineTicketPublicKeyPemStorageKey = "offline_ticket_public_key_pem";

    /// <summary>Текст пользователю после неуспешного <see cref="LoginAsync"/>; сбрасывается в начале каждого вызова.</summary>
    public string? LastLoginFailureUserMessage { get; private set; }

    /// <summary>
    /// Each header step catches its own exceptions, so a failure in one does not skip the others or
    /// abort construction.
    /// </summary>
    public AuthService(HttpClient httpClient, ITokenService tokenService, ISecureStorageService secureStorageService, IMachineIdentifier machineIdentifier, IClientIdentityService clientIdentityService, IConfiguration configuration)
    {
        _httpClient = httpClient;
        _tokenService = tokenService;
        _secureStorageService = secureStorageService;
        _machineIdentifier = machineIdentifier;
        _clientIdentityService = clientIdentityService;
        // With camelCase, properties are written in camelCase. Case-insensitive matching lets
        // response fields such as "AccessToken" or "accessToken" both bind to
        // AuthenticationResult.
        _jsonSerializerOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        SetClientInstanceIdHeader();
        SetMachineIdHeader(); // Устанавливаем X-Machine-Hostname и X-Machine-Id
        SetClientVersionHeader();
    }

    /// <summary>
    /// The id is reused across starts: a stored value that parses as a GUID is sent as is. A
    /// missing or unparseable value is replaced by a new GUID, which is saved under the same
    /// "client_instance_id" key that ClientIdentityService reads.
    /// </summary>
    private void SetClientInstanceIdHeader()
    {
        try
        {
            // Получаем или создаем ClientInstanceId
            var clientInstanceIdStr = _secureStorageService.Retrieve("client_instance_id");
            if (!Guid.TryParse(clientInstanceIdStr, out var clientInstanceId))
            {
                clientInstanceId = Guid.NewGuid();
                _secureStorageService.Save("client_instance_id", clientInstanceId.ToString());
            }

            // Устанавливаем заголовок X-Client-Instance-Id для всех запросов
            _httpClient.DefaultRequestHeaders.Remove("X-Client-Instance-Id");
            _httpClient.DefaultRequestHeaders.Add("X-Client-Instance-Id", clientInstanceId.ToString());
            Console.WriteLine($"DEBUG: AuthService - установлен X-Client-Instance-Id: {clientInstanceId}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"WARNING: Не удалось установить X-Client-Instance-Id: {ex.Message}");
        }
    }

    private void SetMachineIdHeader()
    {
        try
        {
            // Устанавливаем заголовок X-Machine-Hostname (имя машины)
            var hostname = _machineIdentifier.GetHostname();
            // Remove before Add because Add appends another value instead of replacing one, so a
            // repeated call would otherwise send the header twice.
            _httpClient.DefaultRequestHeaders.Remove("X-Machine-Hostname");
            _httpClient.DefaultRequestHeaders.Add("X-Machine-Hostname", hostname);
            Console.WriteLine($"DEBUG: AuthService - установлен X-Machine-Hostname: {hostname}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"WARNING: Не удалось установить X-Machine-Hostname: {ex.Message}");
        }
        
        try
        {
            // Устанавливаем заголовок X-Machine-Id (GUID)
            var machineId = _machineIdentifier.GetMachineId();
            
            _httpClient.DefaultRequestHeaders.Remove("X-Machine-Id");
            _httpClient.DefaultRequestHeaders.Add("X-Machine-Id", machineId);
            // Only the first 8 characters are logged; Math.Min keeps Substring from throwing for
            // ids shorter than 8.
            Console.WriteLine($"DEBUG: AuthService - установлен X-Machine-Id: {machineId.Substring(0, Math.Min(8, machineId.Length))}...");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"WARNING: Не удалось установить X-Machine-Id: {ex.Message}");
        }
    }

    private void SetClientVersionHeader()
    {
        try
        {
            var version = _clientIdentityService.GetClientVersion();
            // A blank or whitespace version adds no header and leaves any earlier value in place.
            if (!string.IsNullOrWhiteSpace(version))
            {
                _httpClient.DefaultRequestHeaders.Remove("X-Client-Version");
                _httpClient.DefaultRequestHeaders.Add("X-Client-Version", version);
                Console.WriteLine($"DEBUG: AuthService - установлен X-Client-Version: {version}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"WARNING: Не удалось установить X-Client-Version: {ex.Message}");
        }
    }

    /// <summary>
    /// Only HttpRequestException is caught here, so other exceptions (for example an unreadable
    /// JSON body) reach the caller. LastLoginFailureUserMessage is set only on the null-returning
    /// paths.
    /// </summary>
    public async Task<AuthenticationResult?> LoginAsync(string email, string password)
    {
        
        LastLoginFailureUserMessage = null;
        try
        {
            var loginData = new { email, password };
            var json = JsonSerializer.Serialize(loginData, _jsonSerializerOptions);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync("api/auth/login", content);

            if (response.IsSuccessStatusCode)
            {
                var authResult = await response.Content.ReadFromJsonAsync<AuthenticationResult>(_jsonSerializerOptions);
                if (authResult?.AccessToken != null)
                {
                    Console.WriteLine($"DEBUG: AuthService.LoginAsync - получен токен: {authResult.AccessToken.Substring(0, Math.Min(20, authResult.AccessToken.Length))}...");
                    // Используем TokenService для единообразного сохранения токена
                    // Токен сохраняется в памяти (и на диск, если remember_me = true, который устанавливается в LoginViewModel)
                    _tokenService.SetAccessToken(authResult.AccessToken, false);
                    // The token goes to the token service with persist false, and the shared
                    // client starts sending it on all later API calls.
                    _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authResult.AccessToken);
                    Console.WriteLine("DEBUG: AuthService.LoginAsync - токен установлен через TokenService и в заголовок HttpClient");
                }
                else
                {
                    Console.WriteLine("DEBUG: AuthService.LoginAsync - токен не получен из ответа");
                }

                // A failure to store the ticket is only logged and does not fail the login, which
                // then just lacks an offline fallback.
                if (!string.IsNullOrWhiteSpace(authResult?.OfflineTicket))
                {
                    try
                    {
                        _tokenService.SetOfflineTicket(authResult.OfflineTicket);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"WARNING: AuthService.LoginAsync - не удалось сохранить OfflineTicket: {ex.Message}");
                    }
                }

                // Best-effort: подтягиваем публичный ключ для проверки offline-ticket.
                await TryUpdateOfflineTicketPublicKeyAsync();
                // A success status is returned as is, even when AccessToken was null and nothing
                // was stored, so callers must check the token themselves.
                return authResult;
            }

            var rawError = await response.Content.ReadAsStringAsync();
            var serverMessage = ApiErrorJson.TryReadError(rawError);
            // The server's own error text wins when ApiErrorJson.TryReadError finds one; otherwise
            // each status gets a fixed text. For example, a 500 whose body has no readable error
            // yields the "code 500" message.
            LastLoginFailureUserMessage = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => serverMessage ?? "Неверный email или пароль.",
                HttpStatusCode.TooManyRequests => serverMessage ?? "Слишком много запросов с этого IP. Подождите и повторите.",
                HttpStatusCode.ServiceUnavailable => serverMessage ?? "Сервер временно недоступен. Повторите вход через минуту.",
                _ => serverMessage ?? $"Сервер отклонил вход (код {(int)response.StatusCode})."
            };
            return null;
        }
        catch (HttpRequestException ex)
        {
            // Unreachable server or DNS failure gets its own message, distinct from any
            // status-code text.
            LastLoginFailureUserMessage = "Нет связи с сервером. Проверьте сеть и повторите вход.";
            Console.WriteLine(ex);
            return null;
        }
    }

    /// <summary>
    /// Returns true on three paths: no stored token but SSO succeeded, api/auth/me accepted the
    /// stored token, or the network failed and the offline ticket verified. A 401 clears the token;
    /// other failure statuses return false but keep it, so the next call tries again.
    /// </summary>
    public async Task<bool> ValidateTokenAsync()
    {
        var token = _tokenService.GetAccessToken();
        Console.WriteLine($"DEBUG: ValidateTokenAsync - токен из TokenService: {(string.IsNullOrEmpty(token) ? "null" : token.Substring(0, Math.Min(20, token.Length)) + "...")}");
        
        if (string.IsNullOrEmpty(token))
        {
            Console.WriteLine("DEBUG: ValidateTokenAsync - access token не найден, пробуем SSO (IWA)...");
            var sso = await TryLoginSsoAsync();
            if (sso != null && !string.IsNullOrWhiteSpace(sso.AccessToken))
            {
                // Unlike LoginAsync, an SSO token is stored with the persist flag read from
                // remember_me.
                var rememberMe = CheckRememberMeSetting();
                _tokenService.SetAccessToken(sso.AccessToken!, rememberMe);
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", sso.AccessToken);

                if (!string.IsNullOrWhiteSpace(sso.OfflineTicket))
                {
                    _tokenService.SetOfflineTicket(sso.OfflineTicket);
                }

                // Runs after the token is stored because TryUpdateOfflineTicketPublicKeyAsync
                // returns early when the token service has no access token.
                await TryUpdateOfflineTicketPublicKeyAsync();
                return true;
            }

            return false;
        }

        // api/auth/me is sent with the client's default Authorization header, so the header must
        // be set before the GET.
        try
        {
            // Устанавливаем заголовок авторизации
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            Console.WriteLine($"DEBUG: ValidateTokenAsync - установлен заголовок авторизации: {_httpClient.DefaultRequestHeaders.Authorization?.Scheme}");

            // Выполняем запрос с заголовком авторизации
            var response = await _httpClient.GetAsync("api/auth/me");
            Console.WriteLine($"DEBUG: ValidateTokenAsync - ответ от api/auth/me: {response.StatusCode}");

            if (response.IsSuccessStatusCode)
            {
                // Токен действителен
                // Совместимая политика: переустанавливаем token (persist определяется флагом remember_me)
                var rememberMe = CheckRememberMeSetting();
                Console.WriteLine($"DEBUG: ValidateTokenAsync - токен валиден, remember_me: {rememberMe}");
                // The same token is stored again, with its persist flag taken from the stored
                // remember_me value.
                _tokenService.SetAccessToken(token, rememberMe); // Флаг persist синхронизируется с remember_me
                Console.WriteLine($"DEBUG: ValidateTokenAsync - токен сохранен в TokenService с persist: {rememberMe}");
                return true;
            }

            // Токен недействителен (401)
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Очищаем токен через TokenService (удаляет из памяти и файла)
                Console.WriteLine("DEBUG: ValidateTokenAsync - токен недействителен, очищаем через TokenService");
                // Clearing the header as well keeps later requests on this client from sending the
                // rejected token.
                _tokenService.ClearAccessToken();
                _httpClient.DefaultRequestHeaders.Authorization = null;
            }

            return false;
        }
        catch (HttpRequestException ex)
        {
            // Сервер недоступен — оффлайн-вход по подписанному ticket (best-effort).
            Console.WriteLine($"WARNING: ValidateTokenAsync - ошибка сети при проверке токена: {ex.Message}");

            // Every failure on this path, whether missing ticket, bad PEM, bad signature, expiry
            // or wrong type, ends in false; no exception escapes.
            try
            {
                var ticket = _tokenService.GetOfflineTicket();
                if (string.IsNullOrWhiteSpace(ticket))
                {
                    return false;
                }

                var publicKeyPem = _secureStorageService.Retrieve(OfflineTicketPublicKeyPemStorageKey);
                if (!string.IsNullOrWhiteSpace(publicKeyPem))
                {
                    using var rsa = RSA.Create();
                    // A malformed PEM makes ImportFromPem throw, which lands in the catch below.
                    rsa.ImportFromPem(publicKeyPem.AsSpan());

                    // Signature and expiry are checked, issuer and audience are not. ClockSkew
                    // lets a ticket expiring at time T still pass until T plus 2 minutes on this
                    // machine's clock.
                    var validationParameters = new TokenValidationParameters
                    {
                        ValidateIssuer = false,
                        ValidateAudience = false,
                        ValidateLifetime = true,
                        ValidateIssuerSigningKey = true,
                        IssuerSigningKey = new RsaSecurityKey(rsa),
                        ClockSkew = TimeSpan.FromMinutes(2)
                    };

                    var handler = new JwtSecurityTokenHandler();
                    // ValidateToken throws on a bad signature or an expired ticket instead of
                    // returning null.
                    var principal = handler.ValidateToken(ticket, validationParameters, out var validatedToken);

                    // Доп.проверка типа токена (если claim присутствует)
                    if (validatedToken is JwtSecurityToken jwt && jwt.Payload.TryGetValue("typ", out var typ))
                    {
                        // The type is rejected only when "typ" is present, is a string and differs
                        // from "offline_ticket" ignoring case. "OFFLINE_TICKET" passes, "access"
                        // fails, and a missing or non-string typ passes.
                        var typStr = typ as string;
                        if (typStr is not null && !string.Equals(typStr, "offline_ticket", StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }
                    }

                    // As online: the token is kept (persisted per remember_me), so the next start can
                    // sign in offline again after LoginViewModel's SetAccessToken dropped the stored copy.
                    _tokenService.SetAccessToken(token, CheckRememberMeSetting());
                    // The Authorization header still holds the token set before the request
                    // failed, so later calls will carry it once the server is reachable.
                    return true;
                }

                // Если pubkey не прислали, подпись ticket проверить нельзя — оффлайн-вход не выполняется.
                Console.WriteLine("WARNING: ValidateTokenAsync - публичный ключ для проверки offline-ticket отсутствует");
                // Without a stored key even a present ticket is refused.
                return false;
            }
            catch (Exception ex2)
            {
                Console.WriteLine($"WARNING: ValidateTokenAsync - оффлайн-аутентификация не удалась: {ex2.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// SSO best-effort: пытаемся выполнить IWA login (Windows integrated auth) через API endpoint /api/auth/login-sso.
    /// Если сервер не поддерживает или Windows-логин не сработал — возвращаем null (и UI продолжает показывать LoginView).
    /// </summary>
    private async Task<AuthenticationResult?> TryLoginSsoAsync()
    {
        // Every exception, including bad JSON or a timeout, becomes null, so SSO can only add a
        // sign-in path and never breaks the caller.
        try
        {
            // Мы только даём серверу шанс выполнить Negotiate/NTLM и вернуть JWT в том же формате, что /api/auth/login.
            if (_httpClient.BaseAddress is null)
            {
                // Without a BaseAddress the relative path "api/auth/login-sso" cannot be resolved.
                return null;
            }

            // A separate handler with UseDefaultCredentials lets the current Windows user answer
            // Negotiate/NTLM challenges without changing the main client. The handler and client
            // are disposed when the method returns, after the response has been read.
            using var handler = new HttpClientHandler
            {
                UseDefaultCredentials = true,
                CheckCertificateRevocationList = true
            };

            // The base address and timeout are copied so SSO hits the same server with the same
            // time limit as the main client.
            using var ssoClient = new HttpClient(handler)
            {
                BaseAddress = _httpClient.BaseAddress,
                Timeout = _httpClient.Timeout
            };

            foreach (var header in _httpClient.DefaultRequestHeaders)
            {
                // SSO запросы отправляются без Authorization.
                // Иначе сервер может спутать Bearer-авторизацию с попыткой Windows-auth и вернуть 401/500.
                if (string.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                ssoClient.DefaultRequestHeaders.Remove(header.Key);
                // TryAddWithoutValidation copies the values without re-parsing them, so the
                // identity headers arrive exactly as the main client holds them.
                ssoClient.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
            }

            // No body is sent; identity comes from the Windows negotiation and the copied headers.
            var response = await ssoClient.PostAsync("api/auth/login-sso", content: null);
            if (!response.IsSuccessStatusCode)
            {
                // WWW-Authenticate помогает понять: поддерживает ли сервер HTTP-Negotiate или только JWT.
                // Важно: это best-effort диагностика, не должна ломать UX.
                var wwwAuth = string.Join("; ", response.Headers.WwwAuthenticate.Select(x => x.ToString()));
                var body = await response.Content.ReadAsStringAsync();
                Log.Warning("💻[WPF] SSO не выполнен: HTTP {StatusCode}. BaseAddress={BaseAddress}. WWW-Authenticate={WwwAuth}. Body={Body}",
                    (int)response.StatusCode,
                    _httpClient.BaseAddress,
                    wwwAuth,
                    string.IsNullOrWhiteSpace(body) ? "—" : body);
                // A non-success status is logged with its status code, WWW-Authenticate values and
                // body ("—" when blank), then treated as no SSO.
                return null;
            }

            var authResult = await response.Content.ReadFromJsonAsync<AuthenticationResult>(_jsonSerializerOptions);
            // A 200 response without a token is also treated as no SSO.
            if (authResult is null || string.IsNullOrWhiteSpace(authResult.AccessToken))
            {
                // Сервер ответил 200, но без токена: трактуем как "не SSO" (не считаем ошибкой сети).
                Log.Warning("💻[WPF] SSO: сервер вернул успешный ответ, но токен отсутствует (best-effort).");
                return null;
            }

            Log.Information("💻[WPF] SSO: вход выполнен успешно (JWT получен).");
            return authResult;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "💻[WPF] SSO: исключение при попытке входа (best-effort).");
            return null;
        }
    }

    /// <summary>
    /// Fetches only when an access token is stored; the request goes through the main client with
    /// its current headers. The response must be a JSON object with a string "publicKeyPem". A
    /// failure status, another shape, a non-string value or any exception leaves the stored key
    /// unchanged.
    /// </summary>
    private async Task TryUpdateOfflineTicketPublicKeyAsync()
    {
        try
        {
            var accessToken = _tokenService.GetAccessToken();
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return;
            }

            var resp = await _httpClient.GetAsync("api/auth/offline-ticket/public-key");
            if (!resp.IsSuccessStatusCode)
            {
                return;
            }

            await using var stream = await resp.Content.ReadAsStreamAsync();
            using var doc = await JsonDocument.ParseAsync(stream);
            if (!doc.RootElement.TryGetProperty("publicKeyPem", out var pubEl))
            {
                return;
            }

            var pub = pubEl.GetString();
            if (string.IsNullOrWhiteSpace(pub))
            {
                return;
            }

            // Overwrites any earlier key, so offline checks always use the last key received.
            _secureStorageService.Save(OfflineTicketPublicKeyPemStorageKey, pub);
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// bool.TryParse accepts "true" or "false" in any letter case; a missing value or any other
    /// text reads as false, so tokens are then not persisted.
    /// </summary>
    private bool CheckRememberMeSetting()
    {
        // Проверяем, был ли установлен remember_me последним входом
        // Если true - токен будет сохранен на диск, если false - только в памяти
        var rememberMeStr = _secureStorageService.Retrieve("remember_me");
        Console.WriteLine($"DEBUG: ValidateTokenAsync.CheckRememberMeSetting - remember_me из хранилища: {rememberMeStr}");
        if (bool.TryParse(rememberMeStr, out var rememberMe))
        {
            Console.WriteLine($"DEBUG: ValidateTokenAsync.CheckRememberMeSetting - remember_me: {rememberMe}");
            return rememberMe;
        }
        Console.WriteLine("DEBUG: ValidateTokenAsync.CheckRememberMeSetting - remember_me не найден или невалиден, возвращаем false");
        return false;
    }

    /// <summary>
    /// Unlike LoginAsync, this stores neither an offline ticket nor a fresh public key.
    /// </summary>
    public void SetAccessToken(string token)
    {
        // Используем TokenService для явного сохранения токена в памяти
        // SetAccessToken обычно вызывается после регистрации, когда кнопка remember_me еще не проверена
        // Поэтому сохраняем только в памяти, а сохранение на диск будет после явного входа с галочкой
        _tokenService.SetAccessToken(token, false);
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Console.WriteLine("DEBUG: SetAccessToken - токен установлен через TokenService (временно) и в заголовок HttpClient");
    }

    /// <summary>
    /// With the ticket cleared, a later network failure in ValidateTokenAsync finds no ticket and
    /// returns false. The stored public key and remember_me value are left in storage.
    /// </summary>
    public void Logout()
    {
        // Используем TokenService для единообразного очищения токена
        _tokenService.ClearAccessToken();
        _tokenService.ClearOfflineTicket();
        _httpClient.DefaultRequestHeaders.Authorization = null;
        Console.WriteLine("DEBUG: AuthService.Logout - токен очищен через TokenService");
    }
}
