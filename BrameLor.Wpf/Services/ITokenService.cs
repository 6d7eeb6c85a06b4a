namespace BrameLor.Wpf.Services;

public interface ITokenService
{
    /// <summary>
    /// Возвращает текущий access token (без "Bearer ").
    /// </summary>
    string? GetAccessToken();

    /// <summary>
    /// Сохраняет токен в отдельных файлах (Roaming / LocalAppData), вне legacy security.json.
    /// </summary>
    /// <param name="persist">Сохранить в файл (для тестов можно отключить).</param>
    void SetAccessToken(string token, bool persist = true);

    /// <summary>Удаляет файл access-token.txt.</summary>
    void ClearAccessToken();

    /// <summary>
    /// An offline ticket takes priority over the access token when it is not empty.
    /// </summary>
    bool HasAccessToken();

    /// <summary>Офлайн-билет из vfs-offline-ticket.txt (приоритетнее access-token.txt, если файл непустой).</summary>
    string? GetOfflineTicket();

    /// <summary>Сохраняет опаковый офлайн-билет в файл.</summary>
    void SetOfflineTicket(string ticket);

    /// <summary>Удаляет файл офлайн-билета.</summary>
    void ClearOfflineTicket();

    /// <summary>Есть ли непустой офлайн-билет.</summary>
    bool HasOfflineTicket();
}
