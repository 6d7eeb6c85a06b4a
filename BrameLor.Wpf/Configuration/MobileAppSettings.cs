namespace BrameLor.Wpf.Configuration;

/// <summary>Конфигурация для QR-ссылки и ярлыков мобильного приложения (<c>MobileApp</c> в appsettings.json / appsettings.Production.json).</summary>
public sealed class MobileAppSettings
{
    /// <summary>
    /// Url may be null when the section is absent; callers need a value before building a QR code.
    /// </summary>
    public const string SectionName = "MobileApp";

    /// <summary>URL страницы скачивания/установки мобильного приложения (обязательно в конфиге интеграции).</summary>
    public string? Url { get; set; }
}
