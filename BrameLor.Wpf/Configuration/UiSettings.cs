namespace BrameLor.Wpf.Configuration;

/// <summary>Пользовательские предпочтения интерфейса (например, persistent layout настроек окна).</summary>
public sealed class UiSettings
{
    /// <summary>
    /// Bound from the "Ui" section; nested objects are created by default so they are never null
    /// when the section is missing.
    /// </summary>
    public const string SectionName = "Ui";

    public UiNavigationSettings Navigation { get; set; } = new();

    public UiWindowSettings Window { get; set; } = new();
}

public sealed class UiNavigationSettings
{
    /// <summary>Правый щелчок по свободной области основного пользовательского окна — «Назад».</summary>
    public bool RightClickBackEnabled { get; set; } = true;
}

/// <summary>
/// Sizes are WPF logical units; the 1280×720 defaults are used when nothing was saved.
/// </summary>
public sealed class UiWindowSettings
{
    /// <summary>Последние логические размеры окна; запуск с ими и <see cref="Left"/>/<see cref="Top"/> сразу после init.</summary>
    public double Width { get; set; } = 1280d;

    public double Height { get; set; } = 720d;

    /// <summary>Десктопная координата (при устойчивости мониторов совпадает с рендером WPF); пусто — только размеры, окно центрируется.</summary>
    public double? Left { get; set; }

    /// <summary>Десктопная координата; см. <see cref="Left"/>.</summary>
    public double? Top { get; set; }

    /// <summary>Последнее полное окно; стартовая геометрия подставляется один раз после инициализации.</summary>
    public bool IsMaximized { get; set; }
}
