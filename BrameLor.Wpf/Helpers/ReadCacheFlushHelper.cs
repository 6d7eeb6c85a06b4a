namespace BrameLor.Wpf.Helpers;

/// <summary>
/// Решение по обновлению кэша чтения после записи (офис может досохранить третьим вызовом).
/// </summary>
internal static class ReadCacheFlushHelper
{
    internal enum Action
    {
        /// <summary>Третий вызов (и последующие) при активном чанковом spill — пропустить.</summary>
        Skip,

        /// <summary>Дозапись в конец без смены имени в кэше — наложить в памяти.</summary>
        Overlay,

        /// <summary>Второй OPEN того же файла — подменить кэш на приросший ZIP.</summary>
        Replace
    }

    internal static Action Decide(
        long offset,
        int dataLength,
        int? existingReadCacheLength,
        bool isChunkedWriteSpillPath)
    {
        // An empty or negative-length write never changes the cache.
        if (dataLength <= 0)
            return Action.Skip;

        // Чанковый spill — кэш не трогаем.
        if (isChunkedWriteSpillPath)
            return Action.Skip;

        // Запись с середины файла — не обновляем кэш.
        if (offset != 0)
            return Action.Skip;

        // Only writes that start at offset 0 reach this point. So the written length is the new
        // file length as seen from the start.
        var newLength = dataLength;

        // Кэш не короче записанного — накладываем в памяти.
        if (existingReadCacheLength.HasValue && existingReadCacheLength.Value >= newLength)
            return Action.Overlay;

        if (!existingReadCacheLength.HasValue || dataLength >= existingReadCacheLength.Value)
            return Action.Replace;

        return Action.Skip;
    }
}
