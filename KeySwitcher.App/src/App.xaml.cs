using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using KeySwitcher.App.Tray;
using KeySwitcher.App.Interop;
using KeySwitcher.App.Theming;
using KeySwitcher.App.Views;
using KeySwitcher.Core.Logging;
using KeySwitcher.Core.Updates;

namespace KeySwitcher.App
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Held for the whole process lifetime so a second launch sees the name as taken; released
        /// only in OnExit.
        /// </summary>
        private Mutex? _singleInstance;
        private AppServices? _services;
        private MainWindow? _mainWindow;
        private TrayService? _tray;
        private GlobalHotkey? _hotkey;
        private GlobalHotkey? _layoutHotkey;
        private bool _exiting;

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The "Local\" prefix scopes the name to the current session, so another user's
            // session can still run its own copy. isPrimary is false when the mutex already
            // existed, and in that case this process does not own it.
            _singleInstance = new Mutex(true, "Local\\KeySwitcher.SingleInstance", out bool isPrimary);
            if (!isPrimary)
            {
                Dialogs.Info("KeySwitcher уже запущен. Найдите его в системном трее.", "KeySwitcher");
                Shutdown();
                return;
            }

            Log.Info("Аргументы запуска: " + (e.Args.Length == 0 ? "(нет)" : string.Join(" ", e.Args)));
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += (_, args) => Log.Error("Необработанное исключение", args.ExceptionObject as System.Exception);

            try
            {
                _services = new AppServices();
                ThemeManager.Apply(_services.Settings.Theme);
            }
            catch (System.Exception ex)
            {
                Log.Error("Не удалось инициализировать приложение", ex);
                Dialogs.Error("Не удалось запустить KeySwitcher:\n" + ex.Message, "KeySwitcher");
                Shutdown();
                return;
            }

            // Either the StartMinimized setting or a "--tray" argument, matched
            // case-insensitively, is enough to start without showing the window.
            var startHidden = _services.Settings.StartMinimized || System.Linq.Enumerable.Contains(e.Args, "--tray", StringComparer.OrdinalIgnoreCase);

            // ConfigureAwait(true) keeps the continuation on the UI thread, which the window and
            // tray creation below require. A cancelled or failed sign-in ends the app before any
            // window, tray icon or hotkey exists.
            if (!await TrySignInAsync().ConfigureAwait(true))
            {
                Shutdown();
                return;
            }

            // Subscribed once here, not in ShowMainWindow, which runs again after every profile switch.
            _services.SettingsChanged += OnSettingsChanged;
            _services.ReloginRequested += () => Dispatcher.Invoke(SwitchProfile);
            // BeginInvoke rather than Invoke: these events can fire from engine or sync threads,
            // and the caller need not wait for the tray to redraw.
            _services.Engine.PausedChanged += _ => Dispatcher.BeginInvoke(new System.Action(() => _tray?.RefreshState()));
            _services.SyncStatusChanged += _ => Dispatcher.BeginInvoke(new System.Action(() => _tray?.RefreshState()));

            ShowMainWindow(startHidden);

            if (System.Linq.Enumerable.Contains(e.Args, "--settings", StringComparer.OrdinalIgnoreCase))
            {
                // ApplicationIdle defers opening settings until the main window has finished
                // loading. _mainWindow may have been replaced or be null by then, hence the null
                // checks.
                Dispatcher.BeginInvoke(new System.Action(() => _mainWindow?.ShowSettings()), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
            if (System.Linq.Enumerable.Contains(e.Args, "--import-punto", StringComparer.OrdinalIgnoreCase))
            {
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    if (_mainWindow == null || _services == null) return;
                    var win = new PuntoImportWindow(_services);
                    if (_mainWindow.IsVisible) win.Owner = _mainWindow;
                    win.ShowDialog();
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Order: guest mode wins. Next, a remembered login with a stored password is tried
        /// silently. The login window is the fallback, also when auto sign-in fails or no password
        /// is stored.
        /// </summary>
        private async Task<bool> TrySignInAsync()
        {
            if (_services == null) return false;

            if (_services.Settings.GuestMode)
            {
                _services.StartGuest();
                return true;
            }

            var login = _services.Settings.LastLogin;
            if (_services.Settings.RememberLogin && !string.IsNullOrEmpty(login))
            {
                var password = _services.Secrets.LoadPassword(login);
                if (!string.IsNullOrEmpty(password))
                {
                    var result = await _services.SignInAsync(login, password, true).ConfigureAwait(true);
                    if (result.Success) { Log.Info("Автоматический вход: " + result.Login); return true; }
                    Log.Warn("Автоматический вход не удался: " + result.Error);
                }
            }

            var loginWindow = new LoginWindow(_services);
            // ShowDialog returns null or false when the window is closed without confirming; only
            // true counts as signed in.
            return loginWindow.ShowDialog() == true;
        }

        /// <summary>
        /// Also called again from SwitchProfile after re-login; each call replaces the tray and the
        /// hotkeys of the previous one.
        /// </summary>
        private void ShowMainWindow(bool startHidden)
        {
            if (_services == null) return;
            _tray?.Dispose();
            _hotkey?.Dispose();
            _layoutHotkey?.Dispose();

            _mainWindow = new MainWindow(_services);
            // Tray callbacks may arrive off the UI thread, so each is marshalled with
            // Dispatcher.Invoke.
            _tray = new TrayService(
                _services,
                showMainWindow: () => Dispatcher.Invoke(ShowMainWindowFromTray),
                showSettings: () => Dispatcher.Invoke(() => _mainWindow?.ShowSettings()),
                switchProfile: () => Dispatcher.Invoke(SwitchProfile),
                checkUpdates: () => Dispatcher.Invoke(() => CheckForUpdatesInteractiveAsync(force: true)),
                exitApp: () => Dispatcher.Invoke(ExitApplication));

            _hotkey = GlobalHotkey.Create();
            _hotkey.Pressed += OnHotkeyPressed;
            _layoutHotkey = GlobalHotkey.Create();
            _layoutHotkey.Pressed += OnLayoutHotkeyPressed;
            RegisterHotkey();

            if (startHidden)
            {
                Log.Info("Запуск свёрнутым в трей");
                // The 700 ms delay gives the tray icon time to appear before the balloon is shown.
                // The timer stops itself after the first tick, so the balloon is shown once.
                var balloonTimer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(700) };
                balloonTimer.Tick += (_, _) =>
                {
                    balloonTimer.Stop();
                    _tray?.ShowBalloon("KeySwitcher", "Приложение запущено и находится в трее. Двойной клик — открыть, правый клик — меню.", System.Windows.Forms.ToolTipIcon.Info);
                };
                balloonTimer.Start();
            }
            else
            {
                _mainWindow.Show();
            }

            _tray.RefreshState();

            if (_services.Settings.CheckUpdates)
            {
                // The update check is queued at idle priority, then AutoCheckUpdates waits a
                // further 5 s, keeping network work away from startup.
                Dispatcher.BeginInvoke(new System.Action(AutoCheckUpdates), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// async void is used because this is fired from the dispatcher. Every exception must be
        /// caught here, otherwise it would reach the unhandled-exception handlers.
        /// </summary>
        private async void AutoCheckUpdates()
        {
            try
            {
                await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(5));
                await CheckForUpdatesInteractiveAsync(force: false);
            }
            catch (System.Exception ex)
            {
                Log.Warn("Автопроверка обновлений не удалась: " + ex.Message);
            }
        }

        /// <summary>
        /// force marks a user-initiated check. Only then are failures and "no update" results shown
        /// in a dialog; an automatic check stays silent unless an update exists.
        /// </summary>
        public async Task CheckForUpdatesInteractiveAsync(bool force)
        {
            if (_services == null) return;

            UpdateCheckResult result;
            try
            {
                result = await _services.CheckForUpdatesAsync(force).ConfigureAwait(true);
            }
            catch (System.Exception ex)
            {
                Log.Error("Проверка обновлений не удалась", ex);
                if (force) Dialogs.Warn("Не удалось проверить обновления:\n" + ex.Message, "KeySwitcher");
                return;
            }

            if (!result.UpdateAvailable)
            {
                if (force) Dialogs.Info(result.Message, "Обновления");
                return;
            }

            // Update is dereferenced only when Notes is non-blank, which implies Update is
            // non-null.
            var notes = string.IsNullOrWhiteSpace(result.Update?.Notes) ? string.Empty : "\n\n" + result.Update!.Notes;
            if (Dialogs.Confirm(result.Message + notes + "\n\nСкачать и установить сейчас?", "Доступно обновление") && result.Update != null)
            {
                await InstallUpdateAsync(result.Update);
            }
        }

        private async Task InstallUpdateAsync(KeySwitcher.Core.Updates.UpdateInfo info)
        {
            if (_services == null) return;
            try
            {
                _mainWindow?.SetStatusMessage("Скачивание обновления " + info.VersionText + "…");
                // Progress<T> captured on the UI thread posts callbacks back to it. p is a
                // fraction, so 0.42 formats as "42 %" with P0.
                var progress = new System.Progress<double>(p => _mainWindow?.SetStatusMessage($"Скачивание обновления {info.VersionText}… {p:P0}"));
                var file = await _services.DownloadUpdateAsync(info, progress).ConfigureAwait(true);
                Log.Info("Обновление " + info.VersionText + " скачано: " + file);
                // The downloaded file is launched through the shell, and then the app exits so the
                // installer can replace its files.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true });
                ExitApplication();
            }
            catch (System.Exception ex)
            {
                Log.Error("Не удалось скачать обновление", ex);
                Dialogs.Error("Не удалось скачать обновление:\n" + ex.Message, "KeySwitcher");
            }
        }

        private void ShowMainWindowFromTray()
        {
            if (_mainWindow == null) return;
            _mainWindow.Show();
            // Show alone does not restore a minimized window, so the state is reset to Normal
            // before activating.
            if (_mainWindow.WindowState == WindowState.Minimized) _mainWindow.WindowState = WindowState.Normal;
            _mainWindow.Activate();

            // The brief Topmost toggle brings the window to the front.
            _mainWindow.Topmost = true;
            _mainWindow.Topmost = false;
            _mainWindow.Focus();
        }

        private void OnSettingsChanged()
        {
            RegisterHotkey();
            _tray?.ApplyTheme();
            _mainWindow?.RefreshPauseState();
        }

        /// <summary>
        /// Each hotkey is registered independently, so a failure of one does not stop the other.
        /// The status text is surfaced in the window and in the log.
        /// </summary>
        private void RegisterHotkey()
        {
            if (_services == null) return;
            if (_hotkey != null && !_hotkey.TryRegister(_services.Settings.Hotkey, out var status))
            {
                _mainWindow?.SetStatusMessage(status);
                Log.Warn(status);
            }
            if (_layoutHotkey != null && !_layoutHotkey.TryRegister(_services.Settings.LayoutHotkey, out var layoutStatus))
            {
                _mainWindow?.SetStatusMessage(layoutStatus);
                Log.Warn(layoutStatus);
            }
        }

        private void OnLayoutHotkeyPressed() => _services?.Engine.TranslateLayoutAsync();

        /// <summary>
        /// TogglePause is followed by refreshing both the tray and the window so they show the new
        /// state immediately.
        /// </summary>
        private void OnHotkeyPressed()
        {
            _services?.Engine.TogglePause();
            _tray?.RefreshState();
            _mainWindow?.RefreshPauseState();
        }

        /// <summary>
        /// Signing out happens before the window closes. Cancelling the new login exits the whole
        /// app rather than leaving it running without a window.
        /// </summary>
        private void SwitchProfile()
        {
            if (_services == null) return;
            _services.SignOut();
            _mainWindow?.AllowClose();
            _mainWindow?.Close();
            _mainWindow = null;

            var login = new LoginWindow(_services);
            if (login.ShowDialog() == true)
            {
                ShowMainWindow(startHidden: false);
            }
            else
            {
                ExitApplication();
            }
        }

        public void ExitApplication()
        {
            // Guards against re-entry, for example a tray exit arriving during shutdown or after
            // an update install.
            if (_exiting) return;
            _exiting = true;
            try
            {
                _services?.SaveSettings();
                _services?.Engine.Stop();
                _hotkey?.Dispose();
                _layoutHotkey?.Dispose();
                _tray?.Dispose();
                // AllowClose comes before Close, because otherwise the window only hides itself in
                // the tray. Settings are saved first so that a failure later in teardown does not
                // lose them.
                _mainWindow?.AllowClose();
                _mainWindow?.Close();
            }
            catch (System.Exception ex)
            {
                Log.Error("Ошибка при завершении", ex);
            }
            finally
            {
                // Shutdown in finally runs even if a disposal throws.
                Shutdown();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                // Disposing the mutex releases the single-instance name for the next launch.
                // Exceptions are swallowed so base.OnExit always runs.
                _services?.Dispose();
                _singleInstance?.Dispose();
            }
            catch
            {
            }
            base.OnExit(e);
        }

        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Error("Необработанное исключение UI", e.Exception);
            // Marking the exception handled keeps the app alive after a UI exception, and the user
            // only gets a warning.
            e.Handled = true;
            Dialogs.Warn("Произошла ошибка:\n" + e.Exception.Message, "KeySwitcher");
        }
    }
}
