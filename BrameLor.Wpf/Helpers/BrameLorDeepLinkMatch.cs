namespace BrameLor.Wpf.Helpers;

/// <summary>Найденная внутри текста глубокая ссылка BrameLor.</summary>
public readonly record struct BrameLorDeepLinkMatch(
    int Index,
    int Length,
    string Raw,
    Guid? TaskId,
    Guid? FileId,
    string? FileName = null,
    string? TaskTitle = null);
