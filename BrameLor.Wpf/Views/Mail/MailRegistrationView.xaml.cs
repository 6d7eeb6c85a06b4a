/*
 * Shows the bodies of the selected mail and the selected registered mail in two WebView2 controls
 * that share one user data folder. Each control initializes asynchronously in Loaded, so HTML that
 * arrives through view-model PropertyChanged events before then is held in a pending field and
 * shown once that control is ready. The selected registered item is also watched, so the view
 * redraws when its BodyHtml changes. Any navigation other than about: or data: is cancelled and
 * handed to an external launcher.
 */
using System.Windows;
using System.Windows.Controls;
using BrameLor.Wpf.Helpers;
using BrameLor.Wpf.ViewModels.Mail;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
namespace BrameLor.Wpf.Views.Mail
{
    /// <summary>
    /// View for the Mail Registration document template.
    /// Mail bodies are rendered in WebView2 controls; external links open in the browser.
    /// </summary>
    public partial class MailRegistrationView : UserControl
    {
        public MailRegistrationView()
        {
            InitializeComponent();
            string wv2Folder = VelopackSafePaths.GetWebView2UserDataFolder();
            // CreationProperties must be set before the core is created, which happens in
            // EnsureCoreWebView2Async.
            MailBodyWebView.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = wv2Folder };
            RegisteredMailBodyWebView.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = wv2Folder };
            WebView2HostCleanup.Register(MailBodyWebView);
            WebView2HostCleanup.Register(RegisteredMailBodyWebView);
            // Lets the view follow whichever view model is assigned later, moving its
            // PropertyChanged handler from the old one to the new one.
            DataContextChanged += OnDataContextChanged;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Until a flag is set, CoreWebView2 is not usable, so HTML goes to the pending field and
        /// only the latest value is kept.
        /// </summary>
        private bool _webViewReady;
        private bool _registeredWebViewReady;
        private string? _pendingHtml;
        private string? _pendingRegisteredHtml;
        /// <summary>
        /// Remembered so its BodyHtml handler can be detached when the selection moves.
        /// </summary>
        private RegisteredMailItemViewModel? _subscribedRegisteredMail;

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The mail control is initialized and flushed before the registered one is awaited, so
            // a slow second control does not delay the first.
            await MailBodyWebView.EnsureCoreWebView2Async();
            // Removing before adding keeps one handler if Loaded fires again after the view is
            // reattached.
            MailBodyWebView.CoreWebView2.NavigationStarting -= OnNavigationStarting;
            MailBodyWebView.CoreWebView2.NavigationStarting += OnNavigationStarting;
            _webViewReady = true;
            if (_pendingHtml is not null)
            {
                MailBodyWebView.CoreWebView2.NavigateToString(_pendingHtml);
                _pendingHtml = null;
            }

            await RegisteredMailBodyWebView.EnsureCoreWebView2Async();
            RegisteredMailBodyWebView.CoreWebView2.NavigationStarting -= OnNavigationStarting;
            RegisteredMailBodyWebView.CoreWebView2.NavigationStarting += OnNavigationStarting;
            _registeredWebViewReady = true;
            if (_pendingRegisteredHtml is not null)
            {
                RegisteredMailBodyWebView.CoreWebView2.NavigateToString(_pendingRegisteredHtml);
                _pendingRegisteredHtml = null;
            }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is global::System.ComponentModel.INotifyPropertyChanged oldVm)
                oldVm.PropertyChanged -= OnViewModelPropertyChanged;
            if (e.NewValue is global::System.ComponentModel.INotifyPropertyChanged newVm)
                newVm.PropertyChanged += OnViewModelPropertyChanged;
        }

        private void OnViewModelPropertyChanged(object? sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            // For a DataContext of another type, vm is null and both branches take the blank-page
            // path.
            var vm = DataContext as MailRegistrationViewModel;

            if (e.PropertyName == nameof(MailRegistrationViewModel.SelectedMail))
            {
                var selected = vm?.SelectedMail;
                if (selected is not null)
                {
                    var html = selected.BodyHtml;
                    if (_webViewReady)
                        MailBodyWebView.CoreWebView2.NavigateToString(html);
                    else
                        _pendingHtml = html;
                }
                else
                {
                    if (_webViewReady)
                        MailBodyWebView.CoreWebView2.NavigateToString("<html><body></body></html>");
                }
            }
            else if (e.PropertyName == nameof(MailRegistrationViewModel.SelectedRegisteredMail))
            {
                var selected = vm?.SelectedRegisteredMail;
                // Detaching the previous item first means only the current selection can redraw
                // the registered body.
                if (_subscribedRegisteredMail is not null)
                    _subscribedRegisteredMail.PropertyChanged -= OnRegisteredMailPropertyChanged;
                _subscribedRegisteredMail = selected;
                if (selected is not null)
                {
                    selected.PropertyChanged -= OnRegisteredMailPropertyChanged;
                    selected.PropertyChanged += OnRegisteredMailPropertyChanged;
                    var html = selected.BodyHtml;
                    if (_registeredWebViewReady)
                        RegisteredMailBodyWebView.CoreWebView2.NavigateToString(html);
                    else
                        _pendingRegisteredHtml = html;
                }
                else
                {
                    if (_registeredWebViewReady)
                        RegisteredMailBodyWebView.CoreWebView2.NavigateToString("<html><body></body></html>");
                }
            }
        }

        private void OnRegisteredMailPropertyChanged(object? sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Redraws when the selected item's BodyHtml changes after selection, using the same
            // ready-or-pending rule.
            if (e.PropertyName != nameof(RegisteredMailItemViewModel.BodyHtml)) return;
            if (sender is not RegisteredMailItemViewModel item) return;

            var html = item.BodyHtml;
            if (_registeredWebViewReady)
                RegisteredMailBodyWebView.CoreWebView2.NavigateToString(html);
            else
                _pendingRegisteredHtml = html;
        }

        private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            var uri = e.Uri;
            if (string.IsNullOrEmpty(uri)) return;
            // Allow about: and data: URIs (NavigateToString content)
            if (uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase) ||
                uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return;
            // Block external navigation — open in browser instead
            e.Cancel = true;
            try
            {
                SafeProcessLaunch.Start(uri, null);
            }
            catch { /* best-effort */ }
        }
    }
}
