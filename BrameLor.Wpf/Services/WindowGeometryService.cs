/*
 * Supplies the main window's starting geometry from the bound Ui:Window options, saves new
 * geometry under the same Ui:Window keys through the user config writer, and checks whether a
 * saved rectangle fits on a usable screen. Load copies the options captured in the constructor, so
 * values saved later in the same run do not show up in it.
 */
using System.Windows;
using BrameLor.Wpf.Configuration;
using Microsoft.Extensions.Options;

namespace BrameLor.Wpf.Services;

public sealed class WindowGeometryService : IWindowGeometryService
{
    private readonly IUserConfigWriter _userConfigWriter;
    private readonly UiWindowSettings _defaults;

    public WindowGeometryService(
        IUserConfigWriter userConfigWriter,
        IOptions<UiSettings> uiOptions)
    {
        _userConfigWriter = userConfigWriter;
        _defaults = uiOptions.Value.Window;
    }

    public UiWindowSettings Load()
    {
        // A zero or negative width or height falls back to 1280 by 720; Left and Top are copied
        // unchanged, even when off screen, and IsGeometryValid is the check for them.
        return new UiWindowSettings
        {
            Left = _defaults.Left,
            Top = _defaults.Top,
            Width = _defaults.Width > 0 ? _defaults.Width : 1280,
            Height = _defaults.Height > 0 ? _defaults.Height : 720,
            IsMaximized = _defaults.IsMaximized
        };
    }

    public void Save(double left, double top, double width, double height, bool isMaximized)
    {
        var path = "Ui:Window";
        _userConfigWriter.SetValue($"{path}:Left", left);
        _userConfigWriter.SetValue($"{path}:Top", top);
        _userConfigWriter.SetValue($"{path}:Width", width);
        _userConfigWriter.SetValue($"{path}:Height", height);
        _userConfigWriter.SetValue($"{path}:IsMaximized", isMaximized);
    }

    public bool IsGeometryValid(double left, double top, double width, double height)
    {
        // Anything narrower than 400 or shorter than 300 WPF units is rejected before any screen
        // is looked at.
        if (width < 400 || height < 300)
            return false;

        var rect = new Rect(left, top, width, height);
        var primary = System.Windows.Forms.Screen.PrimaryScreen;
        // Physical pixels per WPF unit on the primary screen: a 2560-pixel-wide primary reported
        // as 1280 units gives 2.0, so a 1920-pixel working area becomes 960 units.
        var scale = primary != null && SystemParameters.PrimaryScreenWidth > 0
            ? primary.Bounds.Width / SystemParameters.PrimaryScreenWidth
            : 1.0;

        foreach (var screen in System.Windows.Forms.Screen.AllScreens)
        {
            var wa = screen.WorkingArea;
            var waRect = new Rect(wa.Left / scale, wa.Top / scale, wa.Width / scale, wa.Height / scale);
            // Both corners must lie in one working area. A window spanning two monitors fails even
            // when fully visible. WorkingArea is converted from screen pixels to WPF units.
            if (waRect.Contains(rect.TopLeft) && waRect.Contains(rect.BottomRight))
                return true;
        }

        return false;
    }
}
