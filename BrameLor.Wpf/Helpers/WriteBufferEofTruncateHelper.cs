using System;

namespace BrameLor.Wpf.Helpers;

/// <summary>
/// Решение для write-буфера при truncate файла.
/// Сравниваются реальные байты буфера (offset + actual), а не выделенная ёмкость.
/// </summary>
internal static class WriteBufferEofTruncateHelper
{
    /// <summary>
    /// Решение перед отправкой write-буфера на бэкенд. <paramref name="bufferOffset"/> —
    /// начало буфера в файле, <paramref name="actualDataLength"/> — реальное
    /// количество байтов, которые он содержит,
    /// <paramref name="newSize"/> — целевой размер truncate.
    /// </summary>
    internal static Action Decide(long bufferOffset, long actualDataLength, long newSize)
    {
        // newSize <= 0 — полный truncate файла: буфер не трогаем.
        if (newSize <= 0)
        {
            return Action.Unchanged;
        }

        // Буфер целиком за новым EOF — сбрасываем без отправки.
        if (bufferOffset >= newSize)
        {
            return Action.DropWithoutFlush;
        }

        // Реальные байты буфера выходят за newSize — нужно обрезать длину.
        if (bufferOffset + Math.Max(actualDataLength, 0L) > newSize)
        {
            return Action.TruncateLength;
        }

        return Action.Unchanged;
    }

    /// <summary>
    /// Расчёт actualDataLength после обрезки: clamp на [0, newSize - bufferOffset].
    /// </summary>
    internal static long TruncatedActualDataLength(long bufferOffset, long newSize)
    {
        // For example, offset 100 and newSize 120 give 20. Decide has already dropped buffers with
        // offset ≥ newSize, so this is normally positive.
        return Math.Max(0L, newSize - bufferOffset);
    }

    internal enum Action
    {
        Unchanged,
        DropWithoutFlush,
        TruncateLength,
    }
}
