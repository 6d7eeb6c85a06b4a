namespace BrameLor.Application.Common.Exceptions;

/// <summary>Ошибка обращения к HTTP-сервису 1С.</summary>
public sealed class OneCIntegrationException : Exception
{
    /// <summary>Проблема на нашей стороне — нет URL, ключа, лицензии.</summary>
    public bool IsConfigurationError { get; }

    /// <summary>
    /// The default is false, which marks a remote-side failure. Pass true only for problems in our
    /// own setup.
    /// </summary>
    public OneCIntegrationException(string message, bool isConfigurationError = false, Exception? inner = null)
        : base(message, inner)
    {
        IsConfigurationError = isConfigurationError;
    }
}
