namespace BrameLor.Wpf.ViewModels;

/// <summary>
/// ViewModel экрана «Справка» (статическая страница без загрузки данных).
/// </summary>
public sealed class HelpViewModel : ViewModelBase
{
    /// <summary>Заголовок страницы.</summary>
    public string Title => "Справка";

    /// <summary>Список FAQ-пунктов.</summary>
    public IReadOnlyList<HelpFaqItem> FaqItems { get; } =
    [
        new HelpFaqItem("Как создать задачу?", "Раздел «Мои задачи» → «Новая задача». Содержимое будет дополнено Петром."),
        new HelpFaqItem("Как добавить участника в проект?", "Проект → вкладка «Команда» → «Добавить участника»."),
        new HelpFaqItem("Как сообщить об ошибке?", "Иконка жука в шапке окна → опишите проблему.")
    ];

    /// <summary>Список видео-уроков.</summary>
    public IReadOnlyList<HelpVideoItem> VideoItems { get; } =
    [
        new HelpVideoItem("Обзор интерфейса", "Скоро в рутубе"),
        new HelpVideoItem("Работа с файлами проекта", "Скоро"),
        new HelpVideoItem("Задачи и Kanban", "Скоро")
    ];
}

/// <summary>Элемент FAQ: вопрос + развёрнутый ответ.</summary>
public sealed record HelpFaqItem(string Question, string Answer);

/// <summary>Видеоурок: заголовок + статус (видео ещё не загружено).</summary>
public sealed record HelpVideoItem(string Title, string Status);
