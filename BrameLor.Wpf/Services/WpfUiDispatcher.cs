using System;
using System.Windows;
using System.Windows.Threading;
using BrameLor.Wpf.Services;

namespace BrameLor.Wpf.Services
{
    /// <summary>
    /// WPF implementation of <see cref="IUiDispatcher"/> that marshals
    /// to the WPF Dispatcher.
    /// </summary>
    public class WpfUiDispatcher : IUiDispatcher
    {
        public void Invoke(Action action)
        {
            // CRITICAL: Use Application.Current.Dispatcher (not Dispatcher.CurrentDispatcher)
            // to ensure we get the UI thread's dispatcher, not a background thread's dispatcher
            System.Windows.Application.Current?.Dispatcher?.Invoke(action);
        }
    }
}
