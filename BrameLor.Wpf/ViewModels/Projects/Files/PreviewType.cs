namespace BrameLor.Wpf.ViewModels.Projects.Files;

/// <summary>
/// Тип предпросмотра для перетаскивания файла из карточки задачи.
/// </summary>
public enum PreviewType
{
    /// <summary>
    /// None means the dragged file gets no preview.
    /// </summary>
    None,
    Text,
    Image,
    Pdf,
    Office
}
