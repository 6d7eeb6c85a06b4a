/*
 * Code-behind for the main shell window. It provides custom window chrome, remembers the window's
 * size and position, and sends the close button to the system tray instead of exiting. It also
 * routes tray-icon and file-system events into balloons and the view model, and closes app-bar
 * popups on outside clicks. Title-bar dragging is hand-made, including un-maximizing under the
 * pointer, and mouse buttons drive back/forward navigation. A WM_GETMINMAXINFO hook keeps a
 * maximized borderless window inside the monitor's work area. Two flags steer the lifecycle:
 * `_geometryRestored` gates every debounced save until the first Loaded has applied stored bounds,
 * and `_isReallyClosing` decides whether OnClosing closes the window or hides it.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shell;
using BrameLor.Wpf.Configuration;
using BrameLor.Wpf.Common;
using BrameLor.Wpf.Helpers;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Services.VFS;
using BrameLor.Wpf.ViewModels;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace BrameLor.Wpf;

/// <summary>
/// Главное окно приложения
/// </summary>
public partial class MainWindow : Window
{
	/// <summary>
	/// Null when the current application is not `App` or the container has no registration; every
	/// use goes through a null check or `?.`.
	/// </summary>
	private ITrayIconService? _trayIconService;
	/// <summary>
	/// When null, the window neither restores nor saves its geometry.
	/// </summary>
	private IWindowGeometryService? _windowGeometryService;
	/// <summary>
	/// Set only by the tray's exit request; OnClosing reads it to choose a real close over hiding
	/// to the tray.
	/// </summary>
	private bool _isReallyClosing;
	/// <summary>
	/// Until this is true, ScheduleGeometrySave ignores move and resize events, so the window's
	/// initial layout cannot overwrite the stored bounds.
	/// </summary>
	private bool _geometryRestored;
	/// <summary>
	/// Created lazily on the first scheduled save and reused as a one-shot debounce timer.
	/// </summary>
	private System.Windows.Threading.DispatcherTimer? _geometrySaveTimer;
	private const int WmGetMinMaxInfo = 0x0024;
	private const uint MonitorDefaultToNearest = 2;
	/// <summary>
	/// Used only in the normal state; both this value and the resize border drop to zero while
	/// maximized.
	/// </summary>
	private const double DefaultCornerRadius = 10;
	private const double DefaultResizeBorderThickness = 6;
	/// <summary>
	/// Title-bar drag state: set by BeginTitleBarDragTracking, and the flag is cleared by
	/// EndTitleBarDragTracking; the start point is in window coordinates.
	/// </summary>
	private bool _titleBarDragTracking;
	private bool _titleBarDragFromMaximized;
	private System.Windows.Point _titleBarDragStartWindowPoint;
	/// <summary>
	/// Limits the "still running" balloon to one showing per window instance.
	/// </summary>
	private bool _trayHintShownThisSession;

	/// <summary>
	/// Конструктор по умолчанию
	/// </summary>
	public MainWindow()
	{
		InitializeComponent();
		ResolveWindowServices();
		WireWindowChromeHandlers();
		WireNotificationsPanelHandlers();
		InitializeTrayIcon();
	}

	/// <summary>
	/// Конструктор для внедрения зависимостей
	/// </summary>
	public MainWindow(MainViewModel viewModel, INavigationService navigationService)
	{
		InitializeComponent();
		// Handlers that need the view model cast DataContext to MainViewModel and do nothing when
		// the cast fails.
		DataContext = viewModel;
		ResolveWindowServices();
		WireWindowChromeHandlers();
		WireNotificationsPanelHandlers();
		InitializeTrayIcon();
	}

	private void ResolveWindowServices()
	{
		if (System.Windows.Application.Current is App app)
		{
			// GetService returns null for an unregistered service, which leaves geometry handling
			// switched off.
			_windowGeometryService = app.Services.GetService<IWindowGeometryService>();
		}
	}

	private void WireWindowChromeHandlers()
	{
		Loaded += MainWindow_Loaded;
		// StateChanged covers every route to maximize or restore (button, double-click, system
		// menu), so chrome, icon and corner radius always follow the actual state.
		StateChanged += (_, _) =>
		{
			UpdateMaximizeButtonIcon();
			UpdateShellCornerRadius();
			UpdateWindowChromeForState();
			ScheduleGeometrySave();
		};
		LocationChanged += (_, _) => ScheduleGeometrySave();
		SizeChanged += (_, _) => ScheduleGeometrySave();
	}

	private void MainWindow_Loaded(object sender, RoutedEventArgs e)
	{
		// This path is taken on a repeat Loaded, without the geometry service, or when started
		// minimized; it only syncs the chrome to the current state. For a minimized start, the
		// tray handler added later in InitializeTrayIcon runs after this one.
		if (_geometryRestored || _windowGeometryService == null || StartupArguments.IsMinimized)
		{
			UpdateShellCornerRadius();
			UpdateWindowChromeForState();
			UpdateMaximizeButtonIcon();
			return;
		}

		// Set before changing bounds, so the resulting state, location and size events now
		// schedule a save of the restored values.
		_geometryRestored = true;
		UiWindowSettings settings = _windowGeometryService.Load();

		// A maximized window ignores the stored Left/Top, so its restore bounds come from the
		// default startup placement.
		if (settings.IsMaximized)
		{
			WindowState = WindowState.Maximized;
		}
		else if (settings.Left.HasValue &&
		         settings.Top.HasValue &&
		         _windowGeometryService.IsGeometryValid(
			         settings.Left.Value,
			         settings.Top.Value,
			         settings.Width,
			         settings.Height))
		{
			// Stored bounds are applied only when both coordinates exist and the service accepts
			// them; otherwise the XAML defaults stay.
			WindowStartupLocation = WindowStartupLocation.Manual;
			Left = settings.Left.Value;
			Top = settings.Top.Value;
			Width = settings.Width;
			Height = settings.Height;
		}

		UpdateShellCornerRadius();
		UpdateWindowChromeForState();
		UpdateMaximizeButtonIcon();

		// При старте свёрнутым в трей — диалог WinFSP откроется после восстановления из трея
		if (!StartupArguments.IsMinimized)
		{
			// The WinFSP dialog is shown only when the window is visible.
			TryShowPendingWinFspDialog();
		}
	}

	private void ScheduleGeometrySave()
	{
		if (_windowGeometryService == null || !_geometryRestored)
		{
			return;
		}

		// Example: a drag raising LocationChanged many times over two seconds restarts the timer
		// each time, giving one save about 500 ms after the last move.
		_geometrySaveTimer ??= new System.Windows.Threading.DispatcherTimer
		{
			Interval = TimeSpan.FromMilliseconds(500)
		};
		_geometrySaveTimer.Stop();
		// Removing the handler before adding it keeps exactly one Tick subscription, even though
		// this runs on every event.
		_geometrySaveTimer.Tick -= GeometrySaveTimer_Tick;
		_geometrySaveTimer.Tick += GeometrySaveTimer_Tick;
		_geometrySaveTimer.Start();
	}

	private void GeometrySaveTimer_Tick(object? sender, EventArgs e)
	{
		// Stopping first makes the timer fire once per burst of changes.
		_geometrySaveTimer?.Stop();
		SaveWindowGeometry();
	}

	private void SaveWindowGeometry()
	{
		if (_windowGeometryService == null)
		{
			return;
		}

		// While maximized, the normal bounds come from RestoreBounds, so the window later
		// un-maximizes to its real size. A minimized window saves nothing and keeps the last
		// normal or maximized record.
		if (WindowState == WindowState.Maximized)
		{
			_windowGeometryService.Save(
				RestoreBounds.Left,
				RestoreBounds.Top,
				RestoreBounds.Width,
				RestoreBounds.Height,
				isMaximized: true);
		}
		else if (WindowState == WindowState.Normal)
		{
			_windowGeometryService.Save(Left, Top, Width, Height, isMaximized: false);
		}
	}

	private void UpdateShellCornerRadius()
	{
		// Square corners let a maximized window fill the work area without visible gaps.
		RootShellCard.UniformCornerRadius = WindowState == WindowState.Maximized ? 0 : DefaultCornerRadius;
	}

	private void UpdateWindowChromeForState()
	{
		WindowChrome? chrome = WindowChrome.GetWindowChrome(this);
		if (chrome == null)
		{
			return;
		}

		// This thickness is also read by WmGetMinMaxInfoHandler, which enlarges the maximized
		// rectangle by it.
		chrome.ResizeBorderThickness = WindowState == WindowState.Maximized
			? new Thickness(0)
			: new Thickness(DefaultResizeBorderThickness);
	}

	private void UpdateMaximizeButtonIcon()
	{
		if (MaximizeButtonIcon == null)
		{
			return;
		}

		MaximizeButtonIcon.Kind = WindowState == WindowState.Maximized
			? PackIconKind.WindowRestore
			: PackIconKind.WindowMaximize;
	}

	/// <summary>
	/// Обработка создания окна для добавления хука сообщений
	/// </summary>
	/// <param name="e"></param>
	protected override void OnSourceInitialized(EventArgs e)
	{
		// The hook needs the window handle, which exists only from this point; WindowProc then
		// sees every message to the window.
		base.OnSourceInitialized(e);
		if (PresentationSource.FromVisual(this) is HwndSource hwndSource)
		{
			hwndSource.AddHook(WindowProc);
		}
	}

	/// <summary>
	/// Инициализация иконки в системном трее
	/// </summary>
	private void InitializeTrayIcon()
	{
		try
		{
			// Получаем сервис из DI контейнера
			// Приводим Application.Current к App, а не к MainWindow!
			if (System.Windows.Application.Current is App app)
			{
				// Without a tray service, a warning is logged and the window runs without a tray
				// icon.
				_trayIconService = app.Services.GetService<ITrayIconService>();
			}
			if (_trayIconService != null)
			{
				// Initialize runs before the event subscriptions.
				_trayIconService.Initialize();
				
				// Подписываемся на события
				_trayIconService.TrayIconDoubleClicked += TrayIcon_ShowRequested;
				_trayIconService.ShowRequested += TrayIcon_ShowRequested;
				_trayIconService.BalloonTipClicked += TrayIcon_BalloonTipClicked;
				_trayIconService.ExitRequested += TrayIcon_ExitRequested;

				Log.Information("💻 Сервис системного трея инициализирован");

				// Подписываемся на события загрузки больших файлов
				SubscribeToLargeFileEvents();

				// Если приложение запущено со свернутым окном (через --minimized),
				// сразу сворачиваем в трей
				if (StartupArguments.IsMinimized)
				{
					// MinimizeToTray is called without the hint here, so a minimized start shows
					// no "still running" balloon, though a pending WinFSP balloon can still
					// appear.
					Log.Information("💻 Приложение запущено в свёрнутом режиме, сворачиваем в трей");
					// Сворачиваем после загрузки окна
					Loaded += (s, e) => MinimizeToTray();
				}
			}
			else
			{
				Log.Warning("💻 Сервис системного трея не найден в DI контейнере");
			}
		}
		catch (Exception ex)
		{
			// A tray failure is logged, and the window keeps working without the tray.
			Log.Error(ex, "💻 Ошибка инициализации системного трея");
		}
	}

	/// <summary>
	/// Обработка запроса на показ окна из трея
	/// </summary>
	private void TrayIcon_ShowRequested(object? sender, EventArgs e)
	{
		RestoreFromTray();
	}

	/// <summary>
	/// Клик по всплывающему сообщению о результате загрузки файла.
	/// Восстанавливает окно и передаёт обработку клика в уведомления.
	/// </summary>
	private async void TrayIcon_BalloonTipClicked(object? sender, EventArgs e)
	{
		// The window is restored before the view model handles the click, so any UI it opens
		// appears in a visible window.
		RestoreFromTray();
		// Делегируем обработку в NotificationsViewModel
		if (DataContext is MainViewModel vm)
		{
			await vm.NotificationsViewModel.HandleBalloonTipClickAsync();
		}
	}

	/// <summary>
	/// Обработка запроса на закрытие приложения из трея
	/// </summary>
	private void TrayIcon_ExitRequested(object? sender, EventArgs e)
	{
		Log.Information("💻 Получен запрос на выход из трея");
		// Set before Shutdown so that OnClosing lets the close go through instead of hiding.
		_isReallyClosing = true;
		System.Windows.Application.Current.Shutdown();
	}

	/// <summary>
	/// Сворачивание окна в системный трей
	/// </summary>
	public void MinimizeToTray(bool showTrayHint = false)
	{
		// Hide removes the window and its taskbar button; only the tray icon remains as a way
		// back.
		Log.Debug("💻 Сворачивание в системный трей");
		// Скрываем окно
		Hide();
		// Показываем иконку в трее
		_trayIconService?.Show();

		// The hint is shown only when the caller asks for it (close button or intercepted close)
		// and only once per window.
		if (showTrayHint && !_trayHintShownThisSession)
		{
			_trayHintShownThisSession = true;
			_trayIconService?.ShowBalloonTip(
				"GarmeVoа ещё работает",
				"Окно скрыто. Иконка у часов в трее. Двойной щелчок откроет окно, выход — из меню иконки.",
				System.Windows.Forms.ToolTipIcon.Info,
				5000);
		}

		// A hidden window cannot show the WinFSP dialog, so any pending notice goes to a tray
		// balloon instead.
		TryShowWinFspMissingBalloon();
	}

	/// <summary>
	/// Восстановление окна из системного трея
	/// </summary>
	public void RestoreFromTray()
	{
		// Sets the state to Normal, so a window that was maximized before hiding comes back
		// un-maximized; Activate brings it to the foreground.
		Log.Debug("💻 Восстановление из системного трея");
		Show();
		WindowState = WindowState.Normal;
		Activate();
		TryShowPendingWinFspDialog();
	}

	/// <summary>
	/// Вызывается после первого входа: показать диалог WinFSP сразу или подсказку в трее.
	/// </summary>
	public void NotifyWinFspPromptPending()
	{
		// Before Loaded nothing is done; MainWindow_Loaded itself tries the dialog unless the app
		// started minimized.
		if (!IsLoaded)
		{
			return;
		}

		// A window that is visible and not minimized gets the dialog; one hidden in the tray or
		// minimized to the taskbar gets a balloon.
		if (IsVisible && WindowState != WindowState.Minimized)
		{
			TryShowPendingWinFspDialog();
			return;
		}

		TryShowWinFspMissingBalloon();
	}

	private void TryShowPendingWinFspDialog()
	{
		if (DataContext is not MainViewModel mainViewModel || !mainViewModel.IsWinFspDialogPending)
		{
			return;
		}

		// When the coordinator refuses, the method returns before marking, so a later call from
		// Loaded, RestoreFromTray or NotifyWinFspPromptPending can try again.
		if (!WinFspPromptCoordinator.CanShowRootDialogNow())
		{
			return;
		}

		mainViewModel.MarkWinFspDialogShown();
		WinFspPromptCoordinator.QueueDialogFireAndForget(mainViewModel.SnackbarMessageQueue);
	}

	private void TryShowWinFspMissingBalloon()
	{
		if (DataContext is not MainViewModel mainViewModel || !mainViewModel.IsWinFspTrayBalloonPending)
		{
			return;
		}

		if (_trayIconService == null)
		{
			return;
		}

		// The icon is shown first so the balloon has something to attach to, even if the window is
		// only minimized to the taskbar.
		_trayIconService.Show();
		_trayIconService.ShowBalloonTip(
			"Нужен драйвер WinFSP",
			"Для диска проекта установите WinFSP. Откройте окно GarmeVoы, чтобы скачать драйвер.",
			System.Windows.Forms.ToolTipIcon.Info,
			5000);
		mainViewModel.MarkWinFspTrayBalloonShown();
	}

	/// <summary>
	/// Обработка закрытия окна
	/// </summary>
	protected override void OnClosing(CancelEventArgs e)
	{
		// Every close request is cancelled and turned into a hide, except after the tray's exit
		// command.
		if (_isReallyClosing)
		{
			// Реальное закрытие - даем завершить обработку
			Log.Information("💻 Реальное закрытие приложения");
			// Geometry is saved directly here because a pending debounce timer may never fire
			// during shutdown.
			SaveWindowGeometry();

			// Отписываемся от событий
			if (_trayIconService != null)
			{
				_trayIconService.TrayIconDoubleClicked -= TrayIcon_ShowRequested;
				_trayIconService.ShowRequested -= TrayIcon_ShowRequested;
				_trayIconService.BalloonTipClicked -= TrayIcon_BalloonTipClicked;
				_trayIconService.ExitRequested -= TrayIcon_ExitRequested;
			}

			_trayIconService?.Dispose();
			base.OnClosing(e);
		}
		else
		{
			// Перехватываем закрытие - сворачиваем в трей
			e.Cancel = true;
			// Cancelling keeps the window and the app alive; the hint tells the user where the
			// window went.
			MinimizeToTray(showTrayHint: true);
		}
	}

	/// <summary>
	/// Обработка нажатия на кнопку "Проекты"
	/// </summary>
	private void ProjectsButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		// One press both navigates to all projects (when the command allows it) and toggles the
		// expansion of project groups.
		try
		{
			if (DataContext is MainViewModel mainViewModel)
			{
				// Вызываем навигационную команду напрямую
				var navigateToAllProjectsCommand = mainViewModel.NavigationViewModel.NavigateToAllProjectsCommand;
				if (navigateToAllProjectsCommand?.CanExecute(null) == true)
				{
					navigateToAllProjectsCommand.Execute(null);
				}
				
				// Переключаем состояние раскрытия групп проектов
				mainViewModel.NavigationViewModel.IsProjectsExpanded = !mainViewModel.NavigationViewModel.IsProjectsExpanded;
			}
		}
		catch (Exception)
		{
		}
		// Handled is set even when the view model is missing or throws, so the button never
		// processes this press itself.
		e.Handled = true;
	}

	/// <summary>
	/// Закрытие popup мобильной ссылки и области уведомлений при клике вне панели (включая область шапки).
	/// </summary>
	private void WireNotificationsPanelHandlers()
	{
		// A preview handler on the window sees clicks before child controls can mark them handled.
		PreviewMouseDown += MainWindow_PreviewMouseDown_CloseAppBarPopupsIfOutside;
	}

	private void MobileAppLinkButton_Click(object sender, RoutedEventArgs e)
	{
		if (DataContext is not MainViewModel mainViewModel)
		{
			return;
		}

		// Toggling; an outside click or the popup's own Closed event sets the flag back to false.
		mainViewModel.MobileAppLinkViewModel.IsOpen = !mainViewModel.MobileAppLinkViewModel.IsOpen;
	}

	/// <summary>
	/// Обработка клика по кнопке области уведомлений в правой части шапки.
	/// </summary>
	private void NotificationsButton_Click(object sender, RoutedEventArgs e)
	{
		if (DataContext is not MainViewModel mainViewModel)
		{
			return;
		}

		mainViewModel.NotificationsViewModel.IsOpen = !mainViewModel.NotificationsViewModel.IsOpen;
	}


	/// <summary>
	/// Общий обработчик: клик вне popup мобильной ссылки или панели уведомлений закрывает её,
	/// включая область шапки окна.
	/// </summary>
	private void MainWindow_PreviewMouseDown_CloseAppBarPopupsIfOutside(object sender, MouseButtonEventArgs e)
	{
		TryCloseAppBarPopupsOnOutsideClick(e);
	}

	private void TryCloseAppBarPopupsOnOutsideClick(MouseButtonEventArgs e)
	{
		// Only left-button presses dismiss popups.
		if (e.ChangedButton != MouseButton.Left)
		{
			return;
		}

		if (DataContext is not MainViewModel mainViewModel)
		{
			return;
		}

		// Clicks on the popup's own button are skipped: closing here would let that button's Click
		// handler toggle the popup straight back open.
		if (mainViewModel.MobileAppLinkViewModel.IsOpen &&
		    !IsMobileAppLinkButtonClick(e.OriginalSource as DependencyObject) &&
		    !IsClickInsideMobileAppLinkPopup(e))
		{
			mainViewModel.MobileAppLinkViewModel.IsOpen = false;
		}

		if (mainViewModel.NotificationsViewModel.IsOpen &&
		    !IsNotificationsBellClick(e.OriginalSource as DependencyObject) &&
		    !IsClickInsideNotificationsPopup(e))
		{
			mainViewModel.NotificationsViewModel.IsOpen = false;
		}
	}

	/// <summary>
	/// Popup content lives in its own window, so IsMouseOver is checked first, then the click is
	/// compared with the popup root's screen rectangle. Example: root at screen (1500, 60), size
	/// 320×400; a click at screen (1600, 200) lies inside.
	/// </summary>
	private bool IsClickInsideNotificationsPopup(MouseButtonEventArgs e)
	{
		if (!NotificationsPopup.IsOpen)
		{
			return false;
		}

		if (NotificationsPopup.IsMouseOver)
		{
			return true;
		}

		// A popup that has not been laid out yet (zero size) counts as not clicked.
		if (NotificationsPopup.Child is not FrameworkElement popupRoot ||
		    popupRoot.ActualWidth <= 0 ||
		    popupRoot.ActualHeight <= 0)
		{
			return false;
		}

		System.Windows.Point clickScreen = PointToScreen(e.GetPosition(this));
		System.Windows.Point topLeft = popupRoot.PointToScreen(new System.Windows.Point(0, 0));
		var bounds = new System.Windows.Rect(topLeft.X, topLeft.Y, popupRoot.ActualWidth, popupRoot.ActualHeight);
		return bounds.Contains(clickScreen);
	}

	/// <summary>
	/// Same test as IsClickInsideNotificationsPopup, applied to the mobile app link popup.
	/// </summary>
	private bool IsClickInsideMobileAppLinkPopup(MouseButtonEventArgs e)
	{
		if (!MobileAppLinkPopup.IsOpen)
		{
			return false;
		}

		if (MobileAppLinkPopup.IsMouseOver)
		{
			return true;
		}

		if (MobileAppLinkPopup.Child is not FrameworkElement popupRoot ||
		    popupRoot.ActualWidth <= 0 ||
		    popupRoot.ActualHeight <= 0)
		{
			return false;
		}

		System.Windows.Point clickScreen = PointToScreen(e.GetPosition(this));
		System.Windows.Point topLeft = popupRoot.PointToScreen(new System.Windows.Point(0, 0));
		var bounds = new System.Windows.Rect(topLeft.X, topLeft.Y, popupRoot.ActualWidth, popupRoot.ActualHeight);
		return bounds.Contains(clickScreen);
	}

	/// <summary>
	/// Walks up the parents returned by DependencyObjectTreeHelper.GetParent and matches the
	/// element by its XAML name, so renaming that button in markup breaks this check.
	/// </summary>
	private static bool IsMobileAppLinkButtonClick(DependencyObject? source)
	{
		DependencyObject? current = source;
		while (current != null)
		{
			if (current is FrameworkElement fe && fe.Name == "MobileAppLinkButton")
			{
				return true;
			}

			current = DependencyObjectTreeHelper.GetParent(current);
		}

		return false;
	}

	/// <summary>
	/// Same name-based ancestor walk, for the notifications button.
	/// </summary>
	private static bool IsNotificationsBellClick(DependencyObject? source)
	{
		DependencyObject? current = source;
		while (current != null)
		{
			if (current is FrameworkElement fe && fe.Name == "NotificationsButton")
			{
				return true;
			}

			current = DependencyObjectTreeHelper.GetParent(current);
		}

		return false;
	}

	/// <summary>
	/// Whatever closed the popup, the view model flag is cleared so the next button click opens it
	/// instead of toggling it off.
	/// </summary>
	private void MobileAppLinkPopup_Closed(object? sender, EventArgs e)
	{
		if (DataContext is MainViewModel mainViewModel && mainViewModel.MobileAppLinkViewModel.IsOpen)
		{
			mainViewModel.MobileAppLinkViewModel.IsOpen = false;
		}
	}

	private void NotificationsPopup_Closed(object? sender, EventArgs e)
	{
		if (DataContext is MainViewModel mainViewModel && mainViewModel.NotificationsViewModel.IsOpen)
		{
			mainViewModel.NotificationsViewModel.IsOpen = false;
		}
	}

	/// <summary>
	/// Обработчик нажатия на кнопку закрытия (крестик свернёт окно в системный трей вместо закрытия)
	/// </summary>
	private void CloseButton_Click(object sender, RoutedEventArgs e)
	{
		// The cross hides the window to the tray and never exits the app.
		MinimizeToTray(showTrayHint: true);
	}

	private void MaximizeButton_Click(object sender, RoutedEventArgs e)
	{
		ToggleMaximizeRestore();
	}

	private void ToggleMaximizeRestore()
	{
		// StateChanged then updates the corners, the resize border, the icon and the saved
		// geometry.
		WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
	}

	private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		if (e.ChangedButton != MouseButton.Left)
		{
			return;
		}

		// Popup dismissal also runs here, before any early return.
		TryCloseAppBarPopupsOnOutsideClick(e);

		// Buttons, text boxes, combo boxes and popups inside the title bar keep their own mouse
		// handling.
		if (IsInteractiveTitleBarElement(e.OriginalSource as DependencyObject))
		{
			return;
		}

		// A double-click toggles maximize instead of starting a drag.
		if (e.ClickCount == 2)
		{
			EndTitleBarDragTracking();
			ToggleMaximizeRestore();
			e.Handled = true;
			return;
		}

		// Only tracking starts here; a plain click that never moves past the drag threshold
		// neither moves nor un-maximizes the window.
		BeginTitleBarDragTracking(e.GetPosition(this), WindowState == WindowState.Maximized);
		e.Handled = true;
	}

	private void BeginTitleBarDragTracking(System.Windows.Point startInWindow, bool fromMaximized)
	{
		// Any earlier tracking is cleared first, so handlers are never added twice.
		EndTitleBarDragTracking();
		_titleBarDragTracking = true;
		_titleBarDragFromMaximized = fromMaximized;
		_titleBarDragStartWindowPoint = startInWindow;
		// Capturing the mouse keeps move and up events arriving while the pointer leaves the title
		// bar; the handlers sit on the window's preview route.
		TitleBarColorZone.CaptureMouse();
		Mouse.AddPreviewMouseMoveHandler(this, TitleBar_PreviewMouseMoveWhileTracking);
		Mouse.AddPreviewMouseUpHandler(this, TitleBar_PreviewMouseUpWhileTracking);
	}

	private void EndTitleBarDragTracking()
	{
		// Safe to call repeatedly; only the first call after Begin releases anything.
		if (!_titleBarDragTracking)
		{
			return;
		}

		_titleBarDragTracking = false;
		TitleBarColorZone.ReleaseMouseCapture();
		Mouse.RemovePreviewMouseMoveHandler(this, TitleBar_PreviewMouseMoveWhileTracking);
		Mouse.RemovePreviewMouseUpHandler(this, TitleBar_PreviewMouseUpWhileTracking);
	}

	private void TitleBar_PreviewMouseMoveWhileTracking(object sender, MouseEventArgs e)
	{
		if (!_titleBarDragTracking || e.LeftButton != MouseButtonState.Pressed)
		{
			return;
		}

		System.Windows.Point current = e.GetPosition(this);
		// Dragging starts only once either axis reaches the system threshold. Example with
		// thresholds of 4: a move of (3, 2) is ignored, while (5, 0) starts the drag.
		if (Math.Abs(current.X - _titleBarDragStartWindowPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
		    Math.Abs(current.Y - _titleBarDragStartWindowPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
		{
			return;
		}

		// The start values are copied, then tracking ends and capture is released, before the
		// window is moved.
		bool fromMaximized = _titleBarDragFromMaximized;
		System.Windows.Point startPoint = _titleBarDragStartWindowPoint;
		EndTitleBarDragTracking();

		if (fromMaximized)
		{
			RestoreFromMaximizedAtPoint(startPoint);
			return;
		}

		try
		{
			// DragMove throws InvalidOperationException when the left button is no longer pressed;
			// that case is ignored.
			DragMove();
		}
		catch (InvalidOperationException)
		{
		}
	}

	private void TitleBar_PreviewMouseUpWhileTracking(object sender, MouseButtonEventArgs e)
	{
		if (!_titleBarDragTracking || e.ChangedButton != MouseButton.Left)
		{
			return;
		}

		EndTitleBarDragTracking();
	}

	/// <summary>
	/// Un-maximizes so the pointer stays over the same relative spot of the title bar. Example:
	/// maximized width 1920, press at x = 960 gives a ratio of 0.5; with a restored width of 1000
	/// and the pointer at screen x 960, Left = 960 − 500 = 460.
	/// </summary>
	private void RestoreFromMaximizedAtPoint(System.Windows.Point mouseInWindow)
	{
		double mouseRatio = ActualWidth > 0 ? mouseInWindow.X / ActualWidth : 0.5;
		// Restore bounds are read before the state changes.
		double restoredWidth = RestoreBounds.Width;
		double restoredHeight = RestoreBounds.Height;
		System.Windows.Point screen = PointToScreen(mouseInWindow);
		if (PresentationSource.FromVisual(this)?.CompositionTarget is { } compositionTarget)
		{
			// PointToScreen returns device pixels; converting to device-independent units makes
			// the point comparable with Left and Top.
			screen = compositionTarget.TransformFromDevice.Transform(screen);
		}

		WindowState = WindowState.Normal;
		Width = restoredWidth;
		Height = restoredHeight;
		Left = screen.X - (restoredWidth * mouseRatio);
		// Keeps the pointer's vertical offset within the title bar.
		Top = screen.Y - mouseInWindow.Y;

		try
		{
			DragMove();
		}
		catch (InvalidOperationException)
		{
		}
	}

	/// <summary>
	/// Ancestor walk: a click on or inside any of these control types is left to that control.
	/// </summary>
	private static bool IsInteractiveTitleBarElement(DependencyObject? source)
	{
		DependencyObject? current = source;

		while (current != null)
		{
			if (current is System.Windows.Controls.Primitives.ButtonBase ||
			    current is System.Windows.Controls.TextBox ||
			    current is System.Windows.Controls.ComboBox ||
			    current is System.Windows.Controls.Primitives.Popup)
			{
				return true;
			}

			current = DependencyObjectTreeHelper.GetParent(current);
		}

		return false;
	}

	private void MinimizeButton_Click(object sender, RoutedEventArgs e)
	{
		// Сворачиваем в панель задач, а не в трей
		// Для сворачивания в трей используется крестик (CloseButton)
		WindowState = WindowState.Minimized;
	}

	/// <summary>
	/// XButton1 goes back and XButton2 goes forward. A right click goes back only when the
	/// preference allows it, the click is outside a panning view, and NavigationInputTargets does
	/// not suppress it.
	/// </summary>
	private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
	{
		if (DataContext is not MainViewModel mainViewModel)
		{
			return;
		}

		if (e.ChangedButton == MouseButton.XButton1)
		{
			if (mainViewModel.GoBackCommand.CanExecute(null))
			{
				mainViewModel.GoBackCommand.Execute(null);
				e.Handled = true;
			}

			// X-button presses stop here even when the command cannot execute, so they never fall
			// through to the right-click check.
			return;
		}

		if (e.ChangedButton == MouseButton.XButton2)
		{
			if (mainViewModel.GoForwardCommand.CanExecute(null))
			{
				mainViewModel.GoForwardCommand.Execute(null);
				e.Handled = true;
			}

			return;
		}

		if (e.ChangedButton == MouseButton.Right &&
		    IsRightClickBackEnabled() &&
		    !UsesRightButtonPanGesture(e.OriginalSource as DependencyObject) &&
		    !NavigationInputTargets.ShouldSuppressMouseNavigation(e.OriginalSource as DependencyObject) &&
		    mainViewModel.GoBackCommand.CanExecute(null))
		{
			mainViewModel.GoBackCommand.Execute(null);
			e.Handled = true;
		}
	}

	/// <summary>
	/// Only WM_GETMINMAXINFO is marked handled; for any other message the returned zero is ignored
	/// because handled stays false.
	/// </summary>
	private nint WindowProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
	{
		if (msg == WmGetMinMaxInfo)
		{
			WmGetMinMaxInfoHandler(hwnd, lParam);
			handled = true;
		}

		return nint.Zero;
	}

	private void WmGetMinMaxInfoHandler(nint hwnd, nint lParam)
	{
		// The structure is copied out of lParam, adjusted, and written back. Max position is
		// relative to the monitor's origin, which makes the same math work on secondary monitors.
		var mmi = Marshal.PtrToStructure<MinMaxInfo>(lParam);
		var monitor = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
		if (monitor != nint.Zero)
		{
			var monitorInfo = new MonitorInfo
			{
				Size = Marshal.SizeOf<MonitorInfo>()
			};
			GetMonitorInfo(monitor, ref monitorInfo);

			var workArea = monitorInfo.WorkArea;
			var monitorArea = monitorInfo.MonitorArea;

			// Example: a 1920×1080 monitor at (0, 0) with a 40-pixel bottom taskbar gives a work
			// area of 1920×1040, so MaxPosition is (0, 0) and MaxSize is (1920, 1040).
			mmi.MaxPosition.X = workArea.Left - monitorArea.Left;
			mmi.MaxPosition.Y = workArea.Top - monitorArea.Top;
			mmi.MaxSize.X = workArea.Right - workArea.Left;
			mmi.MaxSize.Y = workArea.Bottom - workArea.Top;

			WindowChrome? chrome = WindowChrome.GetWindowChrome(this);
			if (chrome != null)
			{
				Thickness resize = chrome.ResizeBorderThickness;
				// With a 6-pixel resize border, the window is pushed out to (−6, −6) and grown to
				// 1932×1052, so the border falls off-screen.
				mmi.MaxPosition.X -= (int)Math.Round(resize.Left);
				mmi.MaxPosition.Y -= (int)Math.Round(resize.Top);
				mmi.MaxSize.X += (int)Math.Round(resize.Left + resize.Right);
				mmi.MaxSize.Y += (int)Math.Round(resize.Top + resize.Bottom);
			}
		}

		// Without a monitor, the structure is written back unchanged.
		Marshal.StructureToPtr(mmi, lParam, true);
	}
	
	/// <summary>
	/// Sequential layout matching Win32 MINMAXINFO: five POINTs in the order reserved, max size,
	/// max position, min track size, max track size.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct MinMaxInfo
	{
		public Point Reserved;
		public Point MaxSize;
		public Point MaxPosition;
		public Point MinTrackSize;
		public Point MaxTrackSize;
	}

	/// <summary>
	/// Matches Win32 MONITORINFO; Size must hold the structure size before GetMonitorInfo is
	/// called.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	private struct MonitorInfo
	{
		public int Size;
		public Rect MonitorArea;
		public Rect WorkArea;
		public int Flags;
	}

	/// <summary>
	/// This private Point shadows System.Windows.Point inside the class, which is why the rest of
	/// the file spells the WPF type out in full.
	/// </summary>
	private struct Point
	{
		public int X;
		public int Y;
	}

	/// <summary>
	/// Field order left, top, right, bottom matches the Win32 RECT.
	/// </summary>
	private struct Rect
	{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;
	}

	[DllImport("user32.dll")]
	private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo monitorInfo);

	[DllImport("user32.dll")]
	private static extern nint MonitorFromWindow(nint hwnd, uint flags);
	
	/// <summary>
	/// Подписка на события больших файлов из VFS
	/// </summary>
	private void SubscribeToLargeFileEvents()
	{
		// If the VFS driver or its handler is missing, no file balloons are shown.
		try
		{
			// Получаем FileSystemHandler из VFS драйвера
			var vfsDriver = (System.Windows.Application.Current as App)?.Services.GetService<IVFSDriver>();
			var fileSystemHandler = vfsDriver?.FileSystemHandler;
			
			if (fileSystemHandler == null)
			{
				return;
			}

			// Началась загрузка большого файла
			fileSystemHandler.LargeFileDownloadStarted += (_, args) =>
			{
				// Bytes to mebibytes. Example: 157286400 bytes give 150, and the F0 format rounds
				// to whole numbers.
				double sizeMb = (double)args.FileSize / 1024 / 1024;
				_trayIconService?.ShowBalloonTip(
					"Загрузка файла",
					$"{args.FileName} ({sizeMb:F0} МБ)...",
					System.Windows.Forms.ToolTipIcon.Info,
					5000);
			};

			// Большой файл загружен
			fileSystemHandler.LargeFileDownloadCompleted += (_, args) =>
			{
				double sizeMb = (double)args.FileSize / 1024 / 1024;
				// A missing duration shows as 0.0 seconds.
				double durationSec = args.Duration?.TotalSeconds ?? 0;

				_trayIconService?.ShowBalloonTip(
					args.IsError ? "Ошибка загрузки" : "Файл загружен",
					args.IsError 
						? $"Не удалось загрузить {args.FileName}"
						: $"{args.FileName} ({sizeMb:F0} МБ) за {durationSec:F1} сек",
					args.IsError ? System.Windows.Forms.ToolTipIcon.Error : System.Windows.Forms.ToolTipIcon.Info,
					3000);
			};

			// Ошибка отправки файла на сервер
			fileSystemHandler.FileSaveToServerFailed += (_, args) =>
			{
				// Uses the handler's message when it has text, otherwise a generic one with the
				// file name.
				string msg = string.IsNullOrWhiteSpace(args.UserMessage)
					? "Не удалось сохранить на сервер: " + args.FileName
					: args.UserMessage;

				_trayIconService?.ShowBalloonTip(
					"VFS",
					msg,
					System.Windows.Forms.ToolTipIcon.Error,
					5000);

				// The view model update is queued on the window's dispatcher, so it runs on the UI
				// thread whatever thread raises the event.
				Dispatcher.BeginInvoke(new Action(() =>
				{
					if (DataContext is MainViewModel vm)
					{
						vm.ShowErrorMessage(msg);
					}
				}));
			};
		}
		catch (Exception ex)
		{
			// A subscription failure is logged, and the tray keeps working without file balloons.
			Log.Warning(ex, "Не удалось подписаться на события загрузки больших файлов");
		}
	}

	/// <summary>
	/// На доске задач, диаграмме Ганта и таймлайне проекта правая кнопка используется для панорамирования,
	/// поэтому «назад» по правому клику там не срабатывает. Остальные страницы — по-прежнему правый клик.
	/// </summary>
	private static bool UsesRightButtonPanGesture(DependencyObject? source)
	{
		// Ancestor walk from the click source up to one of the three views that pan with the right
		// button.
		DependencyObject? current = source;
		while (current != null)
		{
			if (current is BrameLor.Wpf.Views.Tasks.Tabs.TaskBoardView ||
			    current is BrameLor.Wpf.Views.Tasks.Tabs.TaskGanttView ||
			    current is BrameLor.Wpf.Views.Projects.ProjectTimelineView)
			{
				return true;
			}

			current = DependencyObjectTreeHelper.GetParent(current);
		}

		return false;
	}

	private static bool IsRightClickBackEnabled()
	{
		// Defaults to enabled when the app, its container or the preferences service is
		// unavailable.
		return (System.Windows.Application.Current as App)?.Services.GetService<INavigationPreferences>()?.RightClickBackEnabled
			?? true;
	}
}
