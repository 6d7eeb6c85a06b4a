/*
 * Writes single per-user settings into appsettings.user.json under the local application data
 * folder, passing each colon-separated key path and value on to ConfigMergeService.
 */
namespace BrameLor.Wpf.Services;

public sealed class UserConfigWriter : IUserConfigWriter
{
    public string UserConfigPath { get; }

    public UserConfigWriter()
    {
        UserConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrameLor",
            "Config",
            "appsettings.user.json");
    }

    public void SetValue(string colonSeparatedPath, object? value)
    {
        ConfigMergeService.UpdateUserValue(UserConfigPath, colonSeparatedPath, value);
    }
}
