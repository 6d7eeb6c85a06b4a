/*
 * Keeps the access token and the offline ticket in fields backed by the secure storage service,
 * and ties the session gate's open or closed state to whether an access token exists. The
 * constructor loads both values from storage, then opens the gate or closes it quietly. Setting
 * the access token opens the gate and clearing it closes it. The getters fall back to storage when
 * their field is empty and cache any non-empty result. The offline ticket never touches the gate.
 */
using Microsoft.Extensions.Caching.Memory;

namespace BrameLor.Wpf.Services
{
    /// <summary>
    /// Сервис для управления токенами авторизации.
    /// Хранит access_token и offline_ticket в памяти и в защищённом хранилище.
    /// </summary>
    public class TokenService : ITokenService
    {
        private readonly ISecureStorageService _secureStorageService;
        private readonly ISessionGate _sessionGate;
        private string? _accessToken;
        private string? _offlineTicket;

        private const string AccessTokenStorageKey = "access_token";
        private const string OfflineTicketStorageKey = "offline_ticket";

        public TokenService(ISecureStorageService secureStorageService, ISessionGate sessionGate)
        {
            _secureStorageService = secureStorageService;
            _sessionGate = sessionGate;
            // Storage is read before the gate is chosen; an empty stored string counts as no token
            // and leads to CloseQuietly.
            LoadTokenFromStorage();
            if (!string.IsNullOrEmpty(_accessToken))
            {
                _sessionGate.Open();
            }
            else
            {
                _sessionGate.CloseQuietly();
            }
        }

        public string? GetAccessToken()
        {
            if (!string.IsNullOrEmpty(_accessToken))
                return _accessToken;
            
            var storedToken = _secureStorageService.Retrieve(AccessTokenStorageKey);
            
            if (!string.IsNullOrEmpty(storedToken))
                _accessToken = storedToken;
            
            // Returns the stored value even when it is null or empty; only a non-empty value is
            // cached, so an empty result means storage is read again on the next call.
            return storedToken;
        }

        public void SetAccessToken(string token, bool persist = true)
        {
            _accessToken = token;

            // With persist false the token lives only in memory and any saved copy is deleted, so
            // the next process start finds no token and closes the gate.
            if (persist)
                _secureStorageService.Save(AccessTokenStorageKey, token);
            else
                _secureStorageService.Delete(AccessTokenStorageKey);
            _sessionGate.Open();
        }

        public void ClearAccessToken()
        {
            _accessToken = null;
            _secureStorageService.Delete(AccessTokenStorageKey);
            _sessionGate.CloseQuietly();
        }

        public bool HasAccessToken()
        {
            // Checks only the field, not storage, and relies on the constructor's load for a token
            // saved in an earlier run.
            return !string.IsNullOrEmpty(_accessToken);
        }

        public string? GetOfflineTicket()
        {
            if (!string.IsNullOrEmpty(_offlineTicket))
                return _offlineTicket;
            
            var stored = _secureStorageService.Retrieve(OfflineTicketStorageKey);
            
            if (!string.IsNullOrEmpty(stored))
                _offlineTicket = stored;
            
            return stored;
        }

        public void SetOfflineTicket(string ticket)
        {
            _offlineTicket = ticket;
            _secureStorageService.Save(OfflineTicketStorageKey, ticket);
        }

        public void ClearOfflineTicket()
        {
            _offlineTicket = null;
            _secureStorageService.Delete(OfflineTicketStorageKey);
        }

        public bool HasOfflineTicket()
        {
            // Falls back to a storage read when the field is empty but, unlike GetOfflineTicket,
            // does not cache what it finds.
            return !string.IsNullOrEmpty(_offlineTicket) || 
                   !string.IsNullOrEmpty(_secureStorageService.Retrieve(OfflineTicketStorageKey));
        }

        private void LoadTokenFromStorage()
        {
            var storedAccessToken = _secureStorageService.Retrieve(AccessTokenStorageKey);
            
            if (!string.IsNullOrEmpty(storedAccessToken))
                _accessToken = storedAccessToken;
                
            var storedOfflineTicket = _secureStorageService.Retrieve(OfflineTicketStorageKey);
            
            if (!string.IsNullOrEmpty(storedOfflineTicket))
                _offlineTicket = storedOfflineTicket;
        }
    }
}
