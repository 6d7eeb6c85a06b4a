/*
 * Writes one value into the user config file at a colon-separated key path, for example
 * "Ui:Window:Width".
 */
namespace BrameLor.Wpf.Services;

public interface IUserConfigWriter
{
    void SetValue(string colonSeparatedPath, object? value);
    string UserConfigPath { get; }
}
