using MediatR;

namespace BrameLor.Application.Reports.Commands.UpdateWidget;

/// <summary>
/// Команда обновления виджета.
/// </summary>
public class UpdateWidgetCommand : IRequest<Unit>
{
    public Guid Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Config { get; set; } = string.Empty;
    /// <summary>
    /// Position may be null; Type and Config default to empty strings.
    /// </summary>
    public string? Position { get; set; }
}
