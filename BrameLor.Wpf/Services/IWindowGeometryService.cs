/*
 * Load returns UiWindowSettings, whose Left and Top are nullable. Save takes position, size and
 * the maximized flag. IsGeometryValid checks a position-and-size rectangle.
 */
using BrameLor.Wpf.Configuration;

namespace BrameLor.Wpf.Services;

/// <summary>Сохранение и загрузка геометрии пользовательского окна.</summary>
public interface IWindowGeometryService
{
    UiWindowSettings Load();

    void Save(double left, double top, double width, double height, bool isMaximized);

    bool IsGeometryValid(double left, double top, double width, double height);
}
