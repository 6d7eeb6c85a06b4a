/*
 * Holds the right-click-back navigation flag. Its starting value comes from configuration and
 * defaults to true. Each real change is written to the user config through IUserConfigWriter, and
 * then Changed is raised.
 */
using Microsoft.Extensions.Configuration;

namespace BrameLor.Wpf.Services
{
    /// <summary>
    /// Persists navigation UI preferences into the env user config file.
    /// </summary>
    public sealed class NavigationPreferencesService : INavigationPreferences
    {
        private readonly IUserConfigWriter _userConfigWriter;
        private bool _rightClickBackEnabled;

        public NavigationPreferencesService(IConfiguration configuration, IUserConfigWriter userConfigWriter)
        {
            _userConfigWriter = userConfigWriter;
            _rightClickBackEnabled = configuration.GetValue("Ui:Navigation:RightClickBackEnabled", true);
        }

        public bool RightClickBackEnabled
        {
            get => _rightClickBackEnabled;
            set
            {
                // Setting the current value again does nothing, so it causes no write and no
                // event.
                if (_rightClickBackEnabled == value)
                {
                    return;
                }

                // The field is updated before the write and the event, so Changed handlers read
                // the new value.
                _rightClickBackEnabled = value;
                _userConfigWriter.SetValue("Ui:Navigation:RightClickBackEnabled", value);
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler? Changed;
    }
}
