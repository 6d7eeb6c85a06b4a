namespace BrameLor.Wpf.Services;

/// <summary>
/// Callers check CanDiff and IsDocumentFormat first to choose the document path or the text path.
/// </summary>
public interface IFileDiffService
{
    bool CanDiff(string fileName);
    bool IsDocumentFormat(string fileName);

    /// <summary>
    /// Не блокирует поток вызывающего кода: тяжёлый текст diff документов выполняется в фоне (<c>Task.Run</c>), если не передан уже готовый UI-поток вызывающим.
    /// Для <see cref="IFileDiffService"/> прямой вызов без TAP запрещён в обработчиках UI; при ошибке в службе метод завершится исключением наверх.
    /// </summary>
    Task<FileDiffResult> ComputeDocumentDiffAsync(byte[] oldContent, byte[] newContent, string fileName, CancellationToken cancellationToken = default);

    /// <summary>Синхронный разбор; только из фонового потока или где гарантированно нет захвата UI-синхронизации.</summary>
    [Obsolete("Используйте ComputeDocumentDiffAsync, чтобы не блокировать UI-поток.", false)]
    FileDiffResult ComputeDocumentDiff(byte[] oldContent, byte[] newContent, string fileName);

    /// <summary>
    /// ComputeTextDiff works on already extracted strings, so FileVersionDiff limits on text length
    /// need to be applied before calling it.
    /// </summary>
    FileDiffResult ComputeTextDiff(string oldText, string newText, string fileName);
}
