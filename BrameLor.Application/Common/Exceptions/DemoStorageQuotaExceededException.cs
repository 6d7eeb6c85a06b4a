/*
 * Exception describing a refused write against the demo storage quota; the used and quota sizes
 * are kept as properties, while the incoming size appears only in the message text.
 */
namespace BrameLor.Application.Common.Exceptions;

/// <summary>
/// Превышена демо-квота общего объёма хранилища: новый поток нельзя сохранить.
/// </summary>
public sealed class DemoStorageQuotaExceededException : Exception
{
    public long UsedBytes { get; }
    public long QuotaBytes { get; }

    public DemoStorageQuotaExceededException(long usedBytes, long quotaBytes, long incomingBytes)
        : base(
            $"Демо-квота хранилища превышена: занято {usedBytes} байт, лимит {quotaBytes} байт, попытка записать ещё {incomingBytes} байт.")
    {
        UsedBytes = usedBytes;
        QuotaBytes = quotaBytes;
    }
}
