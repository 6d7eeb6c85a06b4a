namespace BrameLor.Wpf.ViewModels.Communication;

/// <summary>
/// Чистый парсинг активного @-упоминания в строке ввода чата.
/// </summary>
public static class ChatMentionParser
{
    /// <summary>
    /// Возвращает активное упоминание, если перед кареткой идёт @ символ.
    /// @— триггер: @текст... Упоминание заканчивается пробелом.
    /// </summary>
    public static MentionSpan? TryGetActiveMention(string? text, int caret)
    {
        // Null or empty text and a caret at position 0 or less never yield a mention.
        if (string.IsNullOrEmpty(text) || caret <= 0)
            return null;

        // A caret past the end is clamped, so a stale caret still parses the whole text.
        var safeCaret = Math.Min(caret, text.Length);
        var before = text[..safeCaret];

        // Only the nearest @ before the caret counts. An address like a@b fails the whitespace
        // check below and yields nothing.
        var lastAt = before.LastIndexOf('@');
        if (lastAt < 0)
            return null;

        // @ должен быть в начале строки или после пробела
        if (lastAt > 0 && !char.IsWhiteSpace(before[lastAt - 1]))
            return null;

        // Filter is the text between @ and the caret. For "hi @jo" with caret 6, Start is 3 and
        // Filter is "jo"; right after typing @ it is empty.
        var filter = before[(lastAt + 1)..];

        // Если в фильтре есть пробел — упоминание уже закрыто
        if (filter.IndexOfAny(new[] { ' ', '\n', '\r', '\t' }) >= 0)
            return null;

        return new MentionSpan(lastAt, filter);
    }

    /// <summary>Активное упоминание в строке ввода.</summary>
    public readonly record struct MentionSpan(int Start, string Filter);
}
