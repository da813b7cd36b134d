/*
 * Provides a settings dialog that edits a private deep copy of the live settings, so nothing takes
 * effect until Save. The constructor fills the controls from that draft and from the live cloud
 * options. Save_Click validates the inputs, copies every control back into the draft and passes it
 * to ApplySettings together with a decision about the cloud secret. A theme picked in the combo is
 * applied at once, and it is taken back if the window closes any way other than a successful Save.
 * While the window is open, a 400 ms timer mirrors the engine's recently typed text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using KeySwitcher.App.Interop;
using KeySwitcher.App.Theming;
using KeySwitcher.Core;
using KeySwitcher.Core.Config;
using KeySwitcher.Core.Engine;
using KeySwitcher.Core.Logging;
using KeySwitcher.Core.Models;
using KeySwitcher.Core.Services;
using System.Windows.Threading;

namespace KeySwitcher.App.Views;

public partial class SettingsWindow : Window
{
    private readonly AppServices _services;
    /// <summary>
    /// Working copy of the settings, detached from services.Settings, which only Save_Click hands
    /// back to the services.
    /// </summary>
    private readonly AppSettings _draft;
    /// <summary>
    /// Keyed by each terminator id from Terminators.All; Save_Click rebuilds the terminator list
    /// from the keys whose box is checked.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _terminatorChecks = new();
    /// <summary>
    /// Grid-bound copies of the exception rules; edits here reach the draft only when Save_Click
    /// clones them back.
    /// </summary>
    private readonly ObservableCollection<AppExceptionRule> _exceptions = new();
    private readonly DispatcherTimer _typedTimer;

    public SettingsWindow(AppServices services)
    {
        InitializeComponent();
        ThemeManager.ApplyChrome(this);
        _services = services;
        // A JSON round trip gives a deep copy, so editing the draft cannot change the live
        // settings object; if deserialization yields null, defaults are used instead.
        _draft = Json.Deserialize<AppSettings>(Json.Serialize(services.Settings)) ?? AppSettings.CreateDefault();
        // Normalized before any binding, so the controls show the cleaned values.
        _draft.Normalize();
        VersionFooterText.Text = $"KeySwitcher {AppServices.VersionDisplay}";

        BuildTerminators();
        BindValues();
        BindCloud();
        UpdateTestPreview();
        // Started on Loaded and stopped on Closed, so it never ticks after the window is gone.
        _typedTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _typedTimer.Tick += (_, _) => UpdateRecentTyped();
        Loaded += (_, _) => _typedTimer.Start();
        Closed += (_, _) => _typedTimer.Stop();
        // A previewed theme is taken back however the window closes without Save (title-bar close,
        // change profile).
        Closed += (_, _) => { if (DialogResult != true) ThemeManager.Apply(_services.Settings.Theme); };
    }

    /// <summary>
    /// Moves the caret to the end and scrolls there, so the newest typed characters stay visible on
    /// each 400 ms refresh.
    /// </summary>
    private void UpdateRecentTyped()
    {
        if (RecentTypedBox == null) return;
        RecentTypedBox.Text = _services.Engine.RecentTyped;
        RecentTypedBox.CaretIndex = RecentTypedBox.Text.Length;
        RecentTypedBox.ScrollToEnd();
    }

    /// <summary>
    /// Builds one checkbox per known terminator, labelled by Terminators.Localize; a box starts
    /// checked when the draft lists that terminator in any letter case.
    /// </summary>
    private void BuildTerminators()
    {
        foreach (var terminator in Terminators.All)
        {
            var check = new CheckBox
            {
                Content = Terminators.Localize(terminator),
                IsChecked = _draft.Terminators.Contains(terminator, System.StringComparer.OrdinalIgnoreCase),
                Margin = new Thickness(0, 4, 20, 4)
            };
            _terminatorChecks[terminator] = check;
            TerminatorsPanel.Children.Add(check);
        }
    }

    private void BindValues()
    {
        TimeoutCheck.IsChecked = _draft.TimeoutEnabled;
        // The slider only accepts 100–2000 ms, so a stored 50 shows as 100 and is saved as 100 if
        // the user presses Save.
        TimeoutSlider.Value = System.Math.Clamp(_draft.TimeoutMs, 100, 2000);
        TimeoutSlider.IsEnabled = _draft.TimeoutEnabled;
        UpdateTimeoutLabel();
        TimeoutSlider.ValueChanged += (_, _) => UpdateTimeoutLabel();
        TimeoutCheck.Checked += (_, _) => TimeoutSlider.IsEnabled = true;
        TimeoutCheck.Unchecked += (_, _) => TimeoutSlider.IsEnabled = false;

        HotkeyBox.Text = _draft.Hotkey;
        LayoutHotkeyBox.Text = _draft.LayoutHotkey;
        // Index order must match the switch in Save_Click: 0 is SendInput, 1 is ClipboardCtrlV and
        // 2 is ClipboardShiftInsert; an unrecognised stored value shows as index 0 and is saved
        // back as SendInput.
        InsertMethodBox.SelectedIndex = _draft.InsertMethod switch
        {
            "ClipboardCtrlV" => 1,
            "ClipboardShiftInsert" => 2,
            _ => 0
        };
        PasswordCheck.IsChecked = _draft.DetectPasswordFields;
        SyncIntervalBox.Text = _draft.SyncIntervalMinutes.ToString();
        StartWithWindowsCheck.IsChecked = _draft.StartWithWindows;
        StartMinimizedCheck.IsChecked = _draft.StartMinimized;
        CheckUpdatesCheck.IsChecked = _draft.CheckUpdates;
        VersionText.Text = "Установленная версия: " + AppServices.VersionDisplay;
        UpdateStatusText.Text = "Обновления публикуются из Git по тегу vX.Y.Z в MinIO. " +
                               "Нажмите «Проверить обновления» — при наличии новой версии будет предложено скачать установщик.";
        // Index order must match SelectedTheme; any other stored value shows as index 0, which
        // maps to System.
        ThemeCombo.SelectedIndex = _draft.Theme switch
        {
            "Light" => 1,
            "Dark" => 2,
            _ => 0
        };
        // Picking a theme previews it at once. Closing without Save puts the saved theme back.
        ThemeCombo.SelectionChanged += (_, _) => ThemeManager.Apply(SelectedTheme());

        // Clones keep grid edits off the draft's rules, so Cancel discards them.
        foreach (var rule in _draft.AppExceptions)
            _exceptions.Add(rule.Clone());
        ExceptionsGrid.ItemsSource = _exceptions;

        // A display name is appended only when it is non-empty and differs from the login; for
        // example, login user1 with display name User One gives "Профиль: user1 (User One)", and a
        // missing login shows a dash.
        ProfileInfoText.Text = _services.IsGuest
            ? "Профиль: гостевой (только локально)"
            : "Профиль: " + (_services.Login ?? "—") +
              (!string.IsNullOrEmpty(_services.Profile?.DisplayName) &&
               _services.Profile!.DisplayName != _services.Login
                   ? " (" + _services.Profile.DisplayName + ")" : string.Empty);
        ProfileCloudSourceText.Text = _services.IsGuest ? "Синхронизация отключена в гостевом режиме." : "Облако: " + _services.DescribeCloud() + " · источник настроек: " + (_services.CloudSettingsSource);
    }

    /// <summary>
    /// Reads the live cloud options rather than the draft, and always leaves the secret box empty;
    /// the hint prefers a DPAPI-stored secret, then the environment variable, and otherwise says no
    /// secret is set.
    /// </summary>
    private void BindCloud()
    {
        var cloud = _services.S3.Options;
        EndpointBox.Text = cloud.Endpoint;
        BucketBox.Text = cloud.Bucket;
        PrefixBox.Text = cloud.Prefix;
        AccessKeyBox.Text = cloud.AccessKey;
        RegionBox.Text = cloud.Region;
        TimeoutBox.Text = cloud.TimeoutSeconds.ToString();
        ForcePathCheck.IsChecked = cloud.ForcePathStyle;
        SecretBox.Password = string.Empty;
        bool secretStored = _services.Secrets.HasCloudSecret;
        bool secretFromEnv = !string.IsNullOrWhiteSpace(EnvLoader.Get("MINIO_SECRET_KEY"));
        SecretHintText.Text = secretStored
            ? "Секрет сохранён в Windows DPAPI. Оставьте поле пустым, чтобы не менять."
            : secretFromEnv
                ? "Секрет берётся из .env. Введите новый ключ, чтобы сохранить его в DPAPI."
                : "Секрет не задан — введите ключ MinIO.";
    }

    private void UpdateTimeoutLabel()
    {
        // The cast truncates, so a slider value of 250.7 is shown as "250 мс".
        TimeoutLabel.Text = $"{(int)TimeoutSlider.Value} мс";
    }

    private string SelectedTheme() => ThemeCombo.SelectedIndex switch
    {
        1 => "Light",
        2 => "Dark",
        _ => "System"
    };

    private void HotkeyBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        CaptureHotkey(HotkeyBox, e, false);
    }

    private void LayoutHotkeyBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        CaptureHotkey(LayoutHotkeyBox, e, true);
    }

    private static void CaptureHotkey(TextBox target, KeyEventArgs e, bool allowModifierless)
    {
        // Marking the event handled stops the key from being typed into the box as text.
        e.Handled = true;
        // Alt combinations arrive as Key.System with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A bare modifier press is ignored, so the box keeps its text until a non-modifier key
        // arrives.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift
            or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
            return;

        var modifiers = Keyboard.Modifiers;
        uint vk = (uint)KeyInterop.VirtualKeyFromKey(key);
        // Without modifiers, the pause hotkey is refused; the layout hotkey is refused only when
        // the key is printable. In both cases a message is written into the box instead of a
        // hotkey.
        if (modifiers == ModifierKeys.None)
        {
            if (!allowModifierless)
            {
                target.Text = "Нужен модификатор (Ctrl/Alt/Shift/Win)";
                return;
            }
            if (GlobalHotkey.IsPrintableKey(vk))
            {
                target.Text = "Печатная клавиша перехватит ввод — выберите F-клавишу";
                return;
            }
        }
        var parts = new List<string>();
        if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        // Parts always come in the order Ctrl, Shift, Alt, Win and then the key; for example,
        // Shift+Ctrl+F10 pressed in any order yields "Ctrl+Shift+F10".
        parts.Add(key.ToString());
        target.Text = string.Join("+", parts);
    }

    /// <summary>
    /// Builds unsaved options from the cloud fields for verification only. An empty secret box
    /// falls back to the stored secret, then the environment variable, then an empty string, and
    /// the clear-secret checkbox is not consulted.
    /// </summary>
    private S3Options BuildCandidateCloud()
    {
        string secret = SecretBox.Password;
        if (string.IsNullOrEmpty(secret))
            secret = _services.Secrets.LoadCloudSecret() ?? EnvLoader.Get("MINIO_SECRET_KEY") ?? string.Empty;

        return new S3Options
        {
            Endpoint = S3Options.NormalizeEndpoint(EndpointBox.Text),
            Bucket = BucketBox.Text.Trim(),
            Prefix = PrefixBox.Text.Trim().Trim('/'),
            AccessKey = AccessKeyBox.Text.Trim(),
            SecretKey = secret,
            Region = string.IsNullOrWhiteSpace(RegionBox.Text) ? "us-east-1" : RegionBox.Text.Trim(),
            ForcePathStyle = ForcePathCheck.IsChecked == true,
            TimeoutSeconds = int.TryParse(TimeoutBox.Text.Trim(), out int secs) ? System.Math.Clamp(secs, 1, 300) : 15
        };
    }

    private async void VerifyCloud_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the check ends, so verifications cannot overlap.
        VerifyCloudButton.IsEnabled = false;
        CloudVerifyText.Text = "Проверка…";
        try
        {
            var (ok, message) = await _services.VerifyCloudAsync(BuildCandidateCloud(), _services.Login);
            CloudVerifyText.Text = (ok ? "✔ " : "✖ ") + message;
            // The colour is set only on this path; after an exception the text keeps whatever
            // foreground it had before.
            CloudVerifyText.Foreground = (System.Windows.Media.Brush)FindResource(ok ? "SuccessBrush" : "DangerBrush");
        }
        catch (System.Exception ex)
        {
            CloudVerifyText.Text = "✖ " + ex.Message;
        }
        finally
        {
            VerifyCloudButton.IsEnabled = true;
        }
    }

    private void FillFromEnv_Click(object sender, RoutedEventArgs e)
    {
        // Only the controls are filled, including the secret box, and the clear-secret box is
        // unchecked; nothing is stored until Save, which would then save this secret.
        var cloud = S3Options.Load(null, null);
        EndpointBox.Text = cloud.Endpoint;
        BucketBox.Text = cloud.Bucket;
        PrefixBox.Text = cloud.Prefix;
        AccessKeyBox.Text = cloud.AccessKey;
        RegionBox.Text = cloud.Region;
        TimeoutBox.Text = cloud.TimeoutSeconds.ToString();
        ForcePathCheck.IsChecked = cloud.ForcePathStyle;
        SecretBox.Password = EnvLoader.Get("MINIO_SECRET_KEY") ?? string.Empty;
        ClearSecretCheck.IsChecked = false;
        CloudVerifyText.Text = "Значения взяты из .env. Нажмите «Проверить подключение» и «Сохранить».";
    }

    private void ImportPunto_Click(object sender, RoutedEventArgs e)
    {
        new PuntoImportWindow(_services) { Owner = this }.ShowDialog();
    }

    private void ChangeProfile_Click(object sender, RoutedEventArgs e)
    {
        if (!_services.SignedIn)
        {
            Dialogs.Info("Вход не выполнен.", "KeySwitcher");
            return;
        }
        if (!Dialogs.Confirm("Выйти из текущего профиля и войти/зарегистрироваться под другим?\nЛокальный кэш и настройки сохранятся.",
                "Смена профиля"))
            return;

        // DialogResult false makes the Closed handler restore the saved theme.
        DialogResult = false;
        Close();
        // Queued at Background priority, so the relogin runs after this window has finished
        // closing.
        Application.Current.Dispatcher.BeginInvoke(new System.Action(_services.RequestRelogin), DispatcherPriority.Background);
    }

    private void PickProcess_Click(object sender, RoutedEventArgs e)
    {
        var picker = new ProcessPickerWindow { Owner = this };
        if (picker.ShowDialog() != true)
            return;

        // Blank process names are skipped. Duplicates are matched against the whole list in any
        // letter case, including rules added earlier in this same loop, and only new rules count
        // toward the message.
        int added = 0;
        foreach (var p in picker.SelectedItems)
        {
            if (string.IsNullOrWhiteSpace(p.ProcessName))
                continue;
            if (_exceptions.Any(r => string.Equals(r.ProcessName, p.ProcessName, System.StringComparison.OrdinalIgnoreCase)))
                continue;

            var rule = new AppExceptionRule
            {
                ProcessName = p.ProcessName,
                Path = p.FullPath,
                Note = p.Title,
                Enabled = true
            };
            _exceptions.Add(rule);
            ExceptionsGrid.SelectedItem = rule;
            added++;
        }
        ExceptionInfoText.Text = added == 0
            ? "Выбранные процессы уже есть в списке."
            : $"Добавлено: {added}. После сохранения в этих приложениях автозамена отключена.";
    }

    private void AddException_Click(object sender, RoutedEventArgs e)
    {
        // A placeholder rule that the user is expected to edit in the grid.
        var rule = new AppExceptionRule { ProcessName = "app.exe", Enabled = true };
        _exceptions.Add(rule);
        ExceptionsGrid.SelectedItem = rule;
        ExceptionsGrid.ScrollIntoView(rule);
    }

    private void RemoveException_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied first, because removing rows changes SelectedItems while it is
        // being enumerated.
        foreach (var item in ExceptionsGrid.SelectedItems.Cast<AppExceptionRule>().ToList())
            _exceptions.Remove(item);
    }

    private async void SyncNow_Click(object sender, RoutedEventArgs e)
    {
        SyncNowButton.IsEnabled = false;
        try
        {
            // Errors are shown in the window and logged, and the button is re-enabled in every
            // case.
            var outcome = await _services.Sync.SyncNowAsync();
            SyncResultText.Text = outcome.Message;
        }
        catch (System.Exception ex)
        {
            Log.Error("Синхронизация из настроек не удалась", ex);
            SyncResultText.Text = "Ошибка: " + ex.Message;
        }
        finally
        {
            SyncNowButton.IsEnabled = true;
        }
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        CheckUpdatesButton.IsEnabled = false;
        UpdateStatusText.Text = "Проверка обновлений…";
        try
        {
            // force: true asks for a check even when automatic checks are off; the outcome is
            // reported by the application, not by this window.
            if (Application.Current is App app)
                await app.CheckForUpdatesInteractiveAsync(force: true);
            else
                UpdateStatusText.Text = "Не удалось запустить проверку.";
        }
        catch (System.Exception ex)
        {
            Log.Error("Проверка обновлений не удалась", ex);
            UpdateStatusText.Text = "Ошибка: " + ex.Message;
        }
        finally
        {
            CheckUpdatesButton.IsEnabled = true;
        }
    }

    private void TestInputBox_TextChanged(object sender, TextChangedEventArgs e)
        => UpdateTestPreview();

    /// <summary>
    /// Each call builds a fresh engine from the currently synced replacements. Trailing spaces and
    /// tabs are removed, so "btw " is tested as "btw". The null guard covers calls made before
    /// these controls exist.
    /// </summary>
    private void UpdateTestPreview()
    {
        if (TestResultText == null || TestInputBox == null)
            return;
        string raw = TestInputBox.Text;
        if (string.IsNullOrWhiteSpace(raw))
        {
            TestResultText.Text = "—";
            return;
        }
        var input = raw.TrimEnd(' ', '\t');
        var engine = new ExpansionEngine();
        engine.Load(_services.Sync.Current.Replacements);
        var match = engine.TryMatch(input);
        TestResultText.Text = match == null
            ? "Совпадений нет (добавьте правило или проверьте регистр/границу слова)"
            : $"«{match.MatchedTrigger}» → {match.Replacement.Phrase}";
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Each validation failure returns with the window still open and the draft unchanged; for
        // example, "0" and "1441" are both rejected.
        if (!int.TryParse(SyncIntervalBox.Text.Trim(), out int interval) || interval < 1 || interval > 1440)
        {
            Dialogs.Warn("Период синхронизации должен быть числом от 1 до 1440 минут.", "KeySwitcher");
            return;
        }
        string hotkey = HotkeyBox.Text.Trim();
        if (!GlobalHotkey.IsUsable(hotkey, out string hkError))
        {
            Dialogs.Warn($"Некорректная горячая клавиша паузы. {hkError} Пример: Ctrl+Shift+F10.", "KeySwitcher");
            return;
        }
        string layoutHotkey = LayoutHotkeyBox.Text.Trim();
        if (!GlobalHotkey.IsUsable(layoutHotkey, out string layoutError))
        {
            Dialogs.Warn($"Некорректная клавиша перевода раскладки. {layoutError}", "KeySwitcher");
            return;
        }
        _draft.TimeoutEnabled = TimeoutCheck.IsChecked == true;
        _draft.TimeoutMs = (int)TimeoutSlider.Value;
        _draft.Hotkey = hotkey;
        _draft.LayoutHotkey = layoutHotkey;
        _draft.InsertMethod = InsertMethodBox.SelectedIndex switch
        {
            1 => "ClipboardCtrlV",
            2 => "ClipboardShiftInsert",
            _ => "SendInput"
        };
        _draft.DetectPasswordFields = PasswordCheck.IsChecked == true;
        _draft.SyncIntervalMinutes = interval;
        // Always forced on here, whatever the stored value was.
        _draft.SyncAppExceptions = true;
        _draft.Theme = SelectedTheme();
        _draft.StartWithWindows = StartWithWindowsCheck.IsChecked == true;
        _draft.StartMinimized = StartMinimizedCheck.IsChecked == true;
        _draft.CheckUpdates = CheckUpdatesCheck.IsChecked == true;
        // The order follows the dictionary, which was filled in Terminators.All order.
        _draft.Terminators = _terminatorChecks.Where(pair => pair.Value.IsChecked == true)
                                              .Select(pair => pair.Key).ToList();
        _draft.AppExceptions = _exceptions.Select(r => r.Clone()).ToList();

        // Blank fields become null rather than empty strings. An unparsable timeout also becomes
        // null here, while BuildCandidateCloud uses 15 for the same input.
        _draft.Cloud = new CloudSettings
        {
            Endpoint = NullIfEmpty(EndpointBox.Text),
            Bucket = NullIfEmpty(BucketBox.Text),
            Prefix = NullIfEmpty(PrefixBox.Text)?.Trim('/'),
            AccessKey = NullIfEmpty(AccessKeyBox.Text),
            Region = NullIfEmpty(RegionBox.Text),
            TimeoutSeconds = int.TryParse(TimeoutBox.Text.Trim(), out int secs) ? System.Math.Clamp(secs, 1, 300) : null,
            ForcePathStyle = ForcePathCheck.IsChecked == true
        };

        // Three outcomes: with clear checked, the secret is replaced by an empty string; with a
        // typed value, that value is stored; with both unset, the stored secret is left as it is.
        bool updateCloudSecret = ClearSecretCheck.IsChecked == true || SecretBox.Password.Length > 0;
        string secretPlain = ClearSecretCheck.IsChecked == true ? string.Empty : SecretBox.Password;

        // The returned flag reports whether the cloud settings changed, which decides whether a
        // relogin is needed.
        bool cloudChanged = _services.ApplySettings(_draft, secretPlain, updateCloudSecret);

        // Changed cloud settings require a relogin for signed-in, non-guest users; the window
        // closes first and the relogin is queued, as in ChangeProfile_Click.
        if (cloudChanged && _services.SignedIn && !_services.IsGuest)
        {
            Dialogs.Info("Параметры облака изменены. Требуется повторный вход в профиль.", "KeySwitcher");
            DialogResult = true;
            Close();
            Application.Current.Dispatcher.BeginInvoke(new System.Action(_services.RequestRelogin), DispatcherPriority.Background);
            return;
        }

        // Применяем исключения приложений сразу (локально всегда, в облако — если есть токен).
        if (_services.SignedIn && !_services.IsGuest)
        {
            // A failed push is only logged; the window still closes as saved.
            try { await _services.PushAppExceptionsAsync(); }
            catch (Exception ex) { Log.Warn("Не удалось отправить исключения в облако: " + ex.Message); }
        }

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Возвращаем тему, если успели предпросмотреть другую.
        ThemeManager.Apply(_services.Settings.Theme);
        // The Closed handler also restores the theme when DialogResult is not true.
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Whitespace-only input becomes null; otherwise the value is trimmed, so "  bucket " becomes
    /// "bucket".
    /// </summary>
    private static string? NullIfEmpty(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
