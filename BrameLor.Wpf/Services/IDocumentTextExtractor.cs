namespace BrameLor.Wpf.Services;

/// <summary>
/// Извлекает читаемый текст из бинарных офисных и бумажных форматов (OOXML, ODF, legacy doc, rtf, pdf).
/// Один и тот же механизм используется для предпросмотра и для текстового diff документов.
/// </summary>
public interface IDocumentTextExtractor
{
    /// <summary>
    /// Check this before ExtractText; an empty result otherwise can't be told apart from an empty
    /// document.
    /// </summary>
    bool CanExtractText(string fileName);

    /// <summary>
    /// Строит текст из байтов. При неподдерживаемом формате или ошибке разбора вернётся пустая строка (вызывающий код решает fallback).
    /// Может использоваться в фоновых потоках после получения копии массива буферов.
    /// </summary>
    string ExtractText(byte[] content, string fileName);
}
