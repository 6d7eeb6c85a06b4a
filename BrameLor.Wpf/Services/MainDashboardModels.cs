namespace BrameLor.Wpf.Services;

/// <summary>
/// One widget of the home dashboard: its kind and its place on the grid.
/// </summary>
public sealed class MainDashboardWidgetModel
{
    public MainDashboardWidgetModel(string id, string type, string title, int row, int column, int rowSpan, int columnSpan)
    {
        Id = id;
        Type = type;
        Title = title;
        Row = row;
        Column = column;
        RowSpan = rowSpan;
        ColumnSpan = columnSpan;
    }

    public string Id { get; }
    public string Type { get; }
    public string Title { get; }
    public int Row { get; }
    public int Column { get; }
    public int RowSpan { get; }
    public int ColumnSpan { get; }
}

/// <summary>
/// The home dashboard's layout, as the layout route returns it.
/// </summary>
public sealed class MainDashboardLayoutModel
{
    public List<MainDashboardWidgetModel> Widgets { get; init; } = new();
}
